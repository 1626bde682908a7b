/*
 * Shows a dragged card or lane as a floating picture that follows the cursor, and animates lane
 * items sliding into new positions. Begin snapshots the control, shows the picture in a topmost
 * form, and moves that form with a timer that also calls the Scroll hook. It then runs the
 * blocking drag-and-drop call, cleans up, and raises Finished. Active stops a second drag from
 * starting during the first one. LaneAnimator puts moved controls back at their old positions and
 * eases them to their new positions over 210 ms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TaskFlow
{
	// One shared mouse-follower for every kind of card. It copies the real
	// control's pixels into a lightweight topmost form, so the drag shows the
	// actual card image.
	public static class DragVisual
	{
		/// <summary>
		/// These are the data formats on a drag's data object; IsCard, IsLane and Id use them to
		/// tell card drags from lane drags.
		/// </summary>
		public const string CardFormat = "BrateTor.Card";
		public const string LaneFormat = "BrateTor.Lane";
		/// <summary>
		/// Capturing is true only while DrawToBitmap runs, so other code can check it during the
		/// snapshot.
		/// </summary>
		public static bool Active { get; private set; }
		public static bool Capturing { get; private set; }
		public static Action<Point> Scroll;
		public static Action Finished;
		static GiveFeedbackEventHandler feedback;
		class Ghost : Form
		{
			readonly Image image;
			public Ghost(Image value, Size size)
			{
				image = value;
				FormBorderStyle = FormBorderStyle.None;
				ShowInTaskbar = false;
				StartPosition = FormStartPosition.Manual;
				TopMost = true;
				Opacity = 0.88;
				BackColor = Color.Magenta;
				TransparencyKey = Color.Magenta;
				ClientSize = size;
				DoubleBuffered = true;
				Art.ClipRounded(this, 12);
			}
			protected override bool ShowWithoutActivation { get { return true; } }
			protected override CreateParams CreateParams
			{
				get
				{
					var parameters = base.CreateParams;
					parameters.ExStyle |= 0x08000000 | 0x00000080 | 0x00000020; // no activation; out of Alt+Tab; click-through
					return parameters;
				}
			}
			protected override void OnPaint(PaintEventArgs e)
			{
				e.Graphics.DrawImage(image, new Rectangle(Point.Empty, Size), new Rectangle(Point.Empty, Size), GraphicsUnit.Pixel);
			}
		}
		public static bool IsCard(IDataObject data) { return data != null && data.GetDataPresent(CardFormat); }
		public static bool IsLane(IDataObject data) { return data != null && data.GetDataPresent(LaneFormat); }
		/// <summary>
		/// The lane format is checked first and the card format otherwise. The result is null if
		/// the stored value is not a string, and data must not be null because GetData is called on
		/// it.
		/// </summary>
		public static string Id(IDataObject data) { return data.GetData(IsLane(data) ? LaneFormat : CardFormat) as string; }
		public static void Begin(Control source, string format, string id)
		{
			// DoDragDrop blocks until the drop, so a Begin call made during a drag returns here
			// without doing anything.
			if (Active) return;
			Active = true;
			try
			{
				// For a lane drag the source's parent is captured, so the picture shows the whole
				// lane rather than only the control the drag started on.
				var content = format == LaneFormat && source.Parent != null ? source.Parent : source;
				using (var image = new Bitmap(content.Width, content.Height))
				{
					Capturing = true;
					try { content.DrawToBitmap(image, new Rectangle(Point.Empty, content.Size)); }
					finally { Capturing = false; }
					// The picture is capped at 300 px tall for lanes and 240 px for cards, and
					// OnPaint draws from the top left. A 500 px lane therefore shows only its top
					// 300 rows.
					var height = Math.Min(image.Height, format == LaneFormat ? 300 : 240);
					using (var ghost = new Ghost(image, new Size(image.Width, height)))
					using (var timer = new Timer { Interval = 15 })
					{
						// The handler is kept in a field so that the same delegate can be removed
						// in the finally block.
						feedback = (s, e) =>
						{
							e.UseDefaultCursors = false;
							Cursor.Current = e.Effect == DragDropEffects.None ? Cursors.No : Cursors.SizeAll;
						};
						source.GiveFeedback += feedback;
						try
						{
							ghost.Location = new Point(Cursor.Position.X + 14, Cursor.Position.Y + 18);
							ghost.Show();
							// The ghost follows the cursor through timer ticks while DoDragDrop
							// blocks. Each tick also passes the screen point to Scroll so a host
							// can scroll near its edges.
							timer.Tick += (s, e) =>
							{
								var point = Cursor.Position;
								ghost.Location = new Point(point.X + 14, point.Y + 18);
								if (Scroll != null) Scroll(point);
							};
							timer.Start();
							source.DoDragDrop(new DataObject(format, id), DragDropEffects.Move);
						}
						finally { timer.Stop(); ghost.Close(); source.GiveFeedback -= feedback; }
					}
				}
			}
			finally { Active = false; if (Finished != null) Finished(); }
		}
	}
	public sealed class LaneAnimator : IDisposable
	{
		System.Windows.Forms.Timer timer; FlowLayoutPanel host;
		Dictionary<Control, Point> starts, ends; DateTime began;
		public void Cancel()
		{
			if (timer != null)
			{
				timer.Stop(); timer.Dispose(); timer = null;
				// Stopping early still puts every live control at its end position and resumes the
				// layout that Run suspended, so an interrupted animation leaves the final layout.
				if (host != null && !host.IsDisposed) { foreach (var item in ends) if (!item.Key.IsDisposed) item.Key.Location = item.Value; host.ResumeLayout(true); }
				host = null;
			}
		}
		public void Run(FlowLayoutPanel target, Dictionary<string, Point> previous)
		{
			// A running animation is finished first, and its end positions are applied before the
			// new positions are read.
			Cancel(); starts = new Dictionary<Control, Point>(); ends = new Dictionary<Control, Point>();
			// A control is animated only if its Tag is a string key found in previous and its
			// position has changed.
			foreach (Control child in target.Controls) { Point old; if (child.Tag is string && previous.TryGetValue((string)child.Tag, out old) && old != child.Location) { starts[child] = old; ends[child] = child.Location; } }
			if (starts.Count == 0) return;
			// Layout stays suspended while locations are set by hand, and Cancel resumes it.
			host = target; host.SuspendLayout();
			foreach (var item in starts) item.Key.Location = item.Value;
			began = DateTime.UtcNow;
			timer = new System.Windows.Forms.Timer { Interval = 15 };
			timer.Tick += delegate
			{
				// The eased value is cubic ease-out. After 105 ms progress is 0.5 and eased is 1 -
				// 0.5³ = 0.875, so the control has covered 87.5% of its path.
				var progress = Math.Min(1, (DateTime.UtcNow - began).TotalMilliseconds / 210);
				var eased = 1 - Math.Pow(1 - progress, 3);
				foreach (var item in starts) if (!item.Key.IsDisposed) { var end = ends[item.Key]; item.Key.Location = new Point((int)(item.Value.X + (end.X - item.Value.X) * eased), (int)(item.Value.Y + (end.Y - item.Value.Y) * eased)); }
				// At full progress Cancel sets the exact end positions, which removes any error
				// from truncating to int.
				if (progress >= 1) Cancel();
			};
			timer.Start();
		}
		public void Dispose() { Cancel(); }
	}
}
