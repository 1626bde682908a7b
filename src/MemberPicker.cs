/*
 * Lets the user pick the people responsible through a button with a popup list, and collects a
 * dated comment for one person. MemberPicker shows a summary of the current selection. A click
 * builds one row per member with a check state, an optional summary note and a plus action that
 * raises CommentRequested. The checked rows become the selection only when the popup closes.
 * PersonCommentForm is a modal dialog that returns trimmed comment text and a due date, and it
 * closes with OK only when the text is not blank.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TaskFlow
{
	public class MemberPicker : SoftButton
	{
		readonly List<string> members;
		List<string> selected;
		/// <summary>
		/// Summaries are looked up by person name, ignoring case.
		/// </summary>
		readonly Dictionary<string, string> summaries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		ToolStripDropDown popup;
		List<MemberRow> rows;
		public event Action<string> CommentRequested;
		public void SetSummary(string person, string text) { summaries[person] = text; }
		/// <summary>
		/// The click runs only when no popup is open, because clicking while the popup is open
		/// would close it instead.
		/// </summary>
		public void Reopen()
		{
			if (!IsDisposed && popup == null) PerformClick();
		}
		public MemberPicker(IEnumerable<string> people, IEnumerable<string> chosen)
		{
			members = people.ToList();
			selected = chosen.ToList();
			TextAlign = ContentAlignment.MiddleLeft;
			IconName = "members";
			BackColor = Color.FromArgb(246, 247, 246);
			ForeColor = Theme.Ink;
			Font = Theme.Font(9.0f);
			FlatAppearance.BorderSize = 1;
			FlatAppearance.BorderColor = Theme.Line;
			AccessibleName = "Məsul şəxslər";
			RefreshText();
		}
		void RefreshText()
		{
			// The label depends on the count: one text for zero people, the person's display name
			// for one, and the count followed by a text for two or more.
			Text = selected.Count == 0 ? "Əməkdaşları seçin" : selected.Count == 1 ? People.Name(selected[0]) : selected.Count + " əməkdaş seçilib";
			AccessibleDescription = string.Join(", ", selected);
			Invalidate();
		}
		/// <summary>
		/// While the popup is open this reads the live check states; otherwise it returns a copy of
		/// the committed list.
		/// </summary>
		public List<string> SelectedNames { get { return rows == null ? selected.ToList() : rows.Where(x => x.Checked).Select(x => x.Person).ToList(); } }
		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			if (popup != null) { popup.Close(); return; }
			rows = new List<MemberRow>();
			var width = Math.Max(380, Width);
			const int height = 60;
			// Between 1 and 6 rows are visible. With 10 members the list is 360 px tall and the
			// card is 58 + 360 + 76 = 494 px.
			var visible = Math.Min(6, Math.Max(1, members.Count));
			var card = new PopupCard { Size = new Size(width, 58 + visible * height + 76) };
			var heading = Theme.Label("Məsul şəxslər", 22, 18, width - 44, 24, 9.0f, FontStyle.Bold); heading.ForeColor = Theme.Muted; card.Controls.Add(heading);
			var list = new SmoothFlow { Location = new Point(10, 50), Size = new Size(width - 20, visible * height), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = card.BackColor };
			card.Controls.Add(list);
			// With more than six members, 12 px are left free for the vertical scrollbar.
			var rowWidth = list.Width - (members.Count > 6 ? 12 : 0);
			foreach (var person in members)
			{
				string note;
				summaries.TryGetValue(person, out note);
				var row = new MemberRow(person, selected.Any(x => string.Equals(x, person, StringComparison.OrdinalIgnoreCase)), note) { Width = rowWidth, Margin = Padding.Empty };
				row.PlusClicked += delegate
				{
					if (popup != null) popup.Close();
					// The request is posted so that CommentRequested runs after the popup's close
					// has been handled.
					if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => { if (CommentRequested != null) CommentRequested(person); }));
				};
				rows.Add(row);
				list.Controls.Add(row);
			}
			var done = Theme.Btn("Seçimi təsdiqlə", delegate
			{
				if (popup != null) popup.Close();
			}, true);
			done.SetBounds(16, card.Height - 62, width - 32, 46);
			card.Controls.Add(done);
			popup = Popups.Create(card);
			// The popup is captured in a local so the Closed handler disposes this popup even
			// after the field is cleared.
			var current = popup;
			// The selection must be read before rows is set to null, because SelectedNames reads
			// the rows.
			popup.Closed += (s, args) => { selected = SelectedNames; rows = null; popup = null; RefreshText(); Popups.Dispose(current, this); };
			popup.Show(this, new Point(0, Height + 6));
			list.Focus();
		}
		/// <summary>
		/// Closing an open popup here runs its Closed handler, which keeps the checked rows before
		/// the control goes away.
		/// </summary>
		protected override void Dispose(bool disposing) { if (disposing && popup != null) popup.Close(); base.Dispose(disposing); }
	}

	public class PersonCommentForm : Form
	{
		public TextBox Input { get; private set; }
		public ModernDatePicker DuePicker { get; private set; }
		/// <summary>
		/// The due date is always returned as year-month-day, without the time part.
		/// </summary>
		public string Due { get { return DuePicker.Value.ToString("yyyy-MM-dd"); } }
		public string Comment { get { return Input.Text.Trim(); } }
		public PersonCommentForm(string person, Note existing = null)
		{
			Text = People.Name(person) + " üçün şərh";
			ClientSize = new Size(520, 368);
			StartPosition = FormStartPosition.CenterParent;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			BackColor = Color.White;
			Font = Theme.Font(10.0f);
			Icon = Art.AppIcon;
			Controls.Add(Theme.Label(People.Name(person) + " üçün şərh", 24, 20, 472, 30, 13.0f, FontStyle.Bold));
			Controls.Add(Theme.Label("İŞİN HAZIR OLACAĞI TARİX", 24, 64, 472, 22, 8.0f, FontStyle.Bold));
			DuePicker = new ModernDatePicker { Location = new Point(24, 92), Size = new Size(240, 38), FitContent = true, AccessibleName = "Əməkdaşın iş tarixi" };
			DuePicker.Value = DuePicker.Value;
			Controls.Add(DuePicker);
			var input = new InputField(24, 146, 472, 134, "", true);
			Input = input.Input;
			Input.AccessibleName = "Əməkdaş üçün şərh mətni";
			Controls.Add(input);
			Action save = delegate
			{
				// With blank or whitespace-only text the dialog stays open and focus returns to
				// the input.
				if (string.IsNullOrWhiteSpace(Input.Text)) { Input.Focus(); return; }
				DialogResult = DialogResult.OK; Close();
			};
			var ok = Theme.IconBtn("Əlavə et", "plus", save, true); ok.SetBounds(326, 302, 170, 42); Controls.Add(ok);
			// Setting CancelButton lets the Escape key run the cancel action.
			var cancel = Theme.Btn("Ləğv et", delegate { DialogResult = DialogResult.Cancel; Close(); }); cancel.SetBounds(204, 302, 110, 42); Controls.Add(cancel); CancelButton = cancel;
			// An existing note fills the text and date and relabels the OK button. If the due
			// value cannot be parsed, the picker keeps its current date.
			if (existing != null) { Input.Text = existing.Text; DateTime loadedDue; if (DateTime.TryParse(existing.Due, out loadedDue)) DuePicker.Value = loadedDue; ok.Text = "Yadda saxla"; }
			Shown += delegate { Input.Focus(); };
		}
	}
}
