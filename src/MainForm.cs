/*
 * Runs the main window of a shared task-board client: a sidebar with the board list and a
 * calendar, a header area with search and filters, and a horizontal strip of lanes that hold card
 * tiles. Every change is sent through Execute as a Request. A one-slot semaphore serializes these
 * requests, and each goes to a local transport, an in-process server or a remote host over the
 * cipher. A reply that carries a Workspace replaces State and triggers Render. A three-second
 * timer polls with "get", or "join" while no state exists yet, and re-announces file-sharing
 * presence every 30 seconds. Render does nothing when a text signature of the visible data has not
 * changed, and replies that arrive during a drag are drawn only after the drag finishes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TaskFlow
{
public class MainForm : Form
{
 /// <summary>
 /// Latest workspace snapshot. Each reply that carries state replaces it as a whole. It stays null
 /// until the first successful join or a call to Demo, so most dialogs check for null first.
 /// </summary>
 public Workspace State;
 /// <summary>
 /// In preview this is a temporary identity; otherwise it is loaded from the data folder for the
 /// configured name. Execute stamps it on every request.
 /// </summary>
 readonly string identityCredential;
 /// <summary>
 /// Execute prefers localTransport, then the in-process server, then a network call to the host. In
 /// preview without a transport, Execute throws before sending anything.
 /// </summary>
 readonly Settings config; readonly Cipher cipher; readonly Server server; readonly bool preview; readonly Func<Request,Reply> localTransport;
 public string Identity { get { return config.Name; } }
 public string ServerHost { get { return config.Host; } }
 public bool IsServer { get { return config.IsHost; } }
 public bool IsPreview { get { return preview; } }
 public PeerFiles Files { get; private set; }
 public event Action StateUpdated;
 public ContextMenuStrip MoreMenu;
 /// <summary>
 /// Starts at MinValue so that the first RefreshState re-announces presence if Initial could not.
 /// </summary>
 DateTime lastPresence=DateTime.MinValue;
 /// <summary>
 /// Only one request is in flight at a time, so replies, and the State replacements they carry, are
 /// applied in the order the requests were sent.
 /// </summary>
 readonly System.Threading.SemaphoreSlim requests=new System.Threading.SemaphoreSlim(1);
 /// <summary>
 /// Signature of the last board drawn by Render. A matching signature makes Render return early.
 /// </summary>
 string lastSignature="";
 /// <summary>
 /// Debounce timer for lane resizing. It is created lazily by ResizeLanes, and lastLaneWidth
 /// records the width the lanes were last built with.
 /// </summary>
 Timer laneTimer;
 int lastLaneWidth;
 Timer timer;
 NotificationService notices;
 NotificationCursor noticeCursor;
 /// <summary>
 /// Set only by the connection-settings reset and by ExitApp, so that FormClosing really closes the
 /// window instead of hiding it.
 /// </summary>
 bool explicitExit;
 TagRow tagRow;
 FlowLayoutPanel boards;
 FlowLayoutPanel columns;
 Panel area;
 BoardCanvas canvas;
 Label heading;
 Label summary;
 Label status;
 TextBox search;
 CheckBox mine;
 /// <summary>
 /// Id of the selected board. Current falls back to the first non-archived board when this Id is
 /// missing or archived.
 /// </summary>
 string current;
 /// <summary>
 /// Guards against overlapping polls, because the timer's async Tick can fire again before the
 /// previous refresh has finished.
 /// </summary>
 bool refreshing;
 bool closing;
 ToolTip tips=new ToolTip();
 readonly LaneAnimator laneAnimator=new LaneAnimator();
 /// <summary>
 /// Set by Execute after a successful reorderLane and consumed once by the next RenderColumns,
 /// which then animates lanes from their old positions.
 /// </summary>
 bool animateLaneReorder;
 /// <summary>
 /// Set when a reply arrives during a drag. DragVisual.Finished performs the deferred Render.
 /// </summary>
 bool pendingRender;
 /// <summary>
 /// Card whose tile pulses on the next RenderColumns. It is set after move or status requests and
 /// cleared once the columns are rebuilt.
 /// </summary>
 string animateCardId;
 /// <summary>
 /// X position, in columns client coordinates, of the lane insertion line. A value of -1 hides the
 /// line.
 /// </summary>
 int laneMarker=-1;
 SidebarCalendar scheduleCalendar;
 /// <summary>
 /// Builds the whole layout in code, loads the saved sidebar width and palette (outside preview),
 /// and wires up closing. The first server contact is deferred to the Shown event.
 /// </summary>
 public MainForm(Settings cfg, Server srv, bool isPreview=false, Func<Request,Reply> transport=null)
 {
  identityCredential = isPreview ? ClientIdentity.Temporary(cfg.Name) : ClientIdentity.Load(Program.DataDir, cfg.Name);
  config=cfg; server=srv; preview=isPreview; localTransport=transport; cipher=new Cipher(cfg.Key);
  Text="hum bal 1.50 • Komanda iş məkanı";
  // The window size is capped by the primary screen's working area. For example, on a 1366×728
  // working area the form opens at 1366×728 instead of 1480×920.
  Size=new Size(Math.Min(1480,Screen.PrimaryScreen.WorkingArea.Width),Math.Min(920,Screen.PrimaryScreen.WorkingArea.Height)); MinimumSize=new Size(1100,680);
  StartPosition=FormStartPosition.CenterScreen; Font=Theme.Font(10); BackColor=Theme.Bg; DoubleBuffered=true; SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,true); Icon=Art.AppIcon;

  // Docked controls are laid out from the back of the z-order. This is why the panels below that
  // must fill the remaining space are brought to the front after the edge-docked ones are added.
  var sidebar=new Panel{Dock=DockStyle.Left,Width=232,BackColor=Theme.Sidebar}; Controls.Add(sidebar);
  var brandHeader=new Panel{Dock=DockStyle.Top,Height=88,BackColor=Theme.Sidebar};
  sidebar.Controls.Add(brandHeader); var brand=new BrandMark{Location=new Point(22,24),Size=new Size(150,40)}; brandHeader.Controls.Add(brand);
  var space=new RoundPanel{Surface=Theme.Sidebar,Location=new Point(16,138),Size=new Size(200,68)};
  var spaceTitle=new Label(); var spaceSub=new Label(); var addBoard=new Button();
  status=Theme.Label("Qoşulur…",0,0,200,22,8,FontStyle.Regular); status.AutoEllipsis=true; status.Margin=new Padding(18,10,0,0);
  var tools=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=150,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(16,6,16,8),BackColor=Theme.Sidebar};
  sidebar.Controls.Add(tools);
  // Gives every tool button the same size and margins and appends it to the bottom tool strip in
  // call order.
  Action<Button> add=b=>{ b.Size=new Size(200,36); b.Margin=new Padding(0,1,0,3); tools.Controls.Add(b); };
  add(Theme.Nav("Əməkdaşlar","members",()=>ShowPeople()));
  var moreMenu=UiAppearance.Menu(); MoreMenu=moreMenu;
  // The activity log, network information and backup entries are only added on the host machine.
  if(cfg.IsHost)
  {
   // In each activity entry, the first member whose "  name — " pattern appears is replaced by
   // that member's display name. Entries that match no member are shown unchanged.
   moreMenu.Items.Add("Fəaliyyət tarixçəsi",null,delegate{ ShowText("Fəaliyyət tarixçəsi",State==null?"":string.Join("\r\n\r\n",State.Activity.Select(a=>{foreach(string m in State.Members){string p="  "+m+" — ";if(a.Contains(p))return a.Replace(p,"  "+People.Name(m)+" — ");}return a;})));});
   moreMenu.Items.Add("Şəbəkə və paylaşma",null,(s,e)=>Network());
   moreMenu.Items.Add("Ehtiyat nüsxə",null,(s,e)=>Backup());
  }
  // Deleting the config file and closing with explicitExit set makes the next start ask for
  // connection settings again. The form closes instead of going to the background.
  moreMenu.Items.Add("Bağlantı ayarları",null,delegate{ if(MessageBox.Show(this,"Bağlantını dəyişmək üçün proqram bağlansın? Serverdirsə əməkdaşların bağlantısı dayanacaq.","hum bal",MessageBoxButtons.YesNo)==DialogResult.Yes){File.Delete(Program.ConfigFile);explicitExit=true;Close();}});
  add(Theme.Nav("Daha çox","more",()=>moreMenu.Show(Cursor.Position)));
  tools.Controls.Add(status);
  // BringToFront makes the board list dock last, so it fills the height left between the brand
  // header and the tool strip.
  boards=new SmoothFlow{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(14,0,14,6),BackColor=Theme.Sidebar};
  sidebar.Controls.Add(boards); boards.BringToFront();
  var grip=new SidebarGrip(sidebar); Controls.Add(grip);
  // The sidebar width is saved to sidebar.json when dragging ends. This is skipped in preview, and
  // write errors are shown to the user.
  grip.WidthSaved += delegate { if(!preview) try{File.WriteAllText(Path.Combine(Program.DataDir,"sidebar.json"),Json.Write(new SidebarPreference{Width=sidebar.Width}));}catch(Exception ex){Theme.Error(ex);} };
  // Re-fits the widths of sidebar content to the current sidebar width. The status label never
  // gets narrower than 80 pixels.
  Action fitSide=delegate{ space.Width=sidebar.Width-32; spaceTitle.Width=spaceSub.Width=space.Width-30; addBoard.Left=sidebar.Width-50; foreach(Button b in tools.Controls.OfType<Button>()) b.Width=sidebar.Width-32; status.Width=Math.Max(80,sidebar.Width-44); FitSidebar(sidebar); };
  sidebar.Resize += delegate{ fitSide(); };
  // A missing or unreadable sidebar.json is ignored, and the default width of 232 stays.
  Shown += delegate{ if(!preview) try{ grip.SetPanelWidth(Json.Read<SidebarPreference>(File.ReadAllText(Path.Combine(Program.DataDir,"sidebar.json"))).Width);}catch{} fitSide(); };
  area=new Panel{Dock=DockStyle.Fill,BackColor=Theme.Bg}; Controls.Add(area); area.BringToFront();
  // Keeps the z-order as area, grip, sidebar, so docking places the sidebar first, then the grip,
  // and finally lets area fill the rest.
  this.Controls.SetChildIndex(grip,1);

  var header=new WorkspaceHeader{Dock=DockStyle.Top,Person=cfg.Name,Subtitle=cfg.IsHost?"Server":"Üzv"};
  area.Controls.Add(header);
  header.InboxClicked += ShowNotifications;
  header.ProfileClicked += ShowPeopleSettings;
  grip.PanelResized += delegate{ fitSide(); };
  canvas=new BoardCanvas{Dock=DockStyle.Fill}; area.Controls.Add(canvas); canvas.BringToFront();
  // The saved palette index is made non-negative and wrapped into range. For example, a stored 7
  // with five palettes selects palette 2.
  if(!preview) try{canvas.Palette=Math.Abs(Json.Read<Appearance>(File.ReadAllText(Path.Combine(Program.DataDir,"appearance.json"))).Palette%BoardCanvas.Palettes.Length);}catch{}
  var hero=new Panel{Dock=DockStyle.Top,Height=170,BackColor=Color.Transparent}; canvas.Controls.Add(hero);
  heading=Theme.Label("Komanda lövhəsi",30,4,650,50,26,FontStyle.Bold);
heading.UseCompatibleTextRendering=true; heading.AutoSize=true; heading.MaximumSize=new Size(650,0); hero.Controls.Add(heading);
  summary=Theme.Label("",32,60,10,10,9,FontStyle.Regular); summary.Visible=false; hero.Controls.Add(summary);
  tagRow=new TagRow{Location=new Point(32,66),Width=420};
  hero.Controls.Add(tagRow);
  var newCard=Theme.IconBtn("Yeni tapşırıq","plus",()=>{var b=Current(); if(b!=null&&b.Lists.Count>0)Open(b,new Card{ListId=Workflow.LaneFor(b,"todo").Id});},true);
  newCard.SetBounds(866,16,170,44); hero.Controls.Add(newCard);
  var boardMenu=UiAppearance.Menu();
  boardMenu.Items.Add("Lövhənin adını dəyiş",null,async delegate{ var b=Current(); if(b==null)return; string v=Theme.Ask(this,"Lövhənin adı",b.Title); if(v!=null)await Safe(new Request{Op="renameBoard",BoardId=b.Id,Text=v}); });
  // The delete request carries the workspace revision, so the server can compare it with its own.
  boardMenu.Items.Add("Lövhəni sil",null,async delegate{ var b=Current(); if(b==null)return; if(MessageBox.Show(this,"“"+b.Title+"” lövhəsi siyahıdan silinsin? Sonradan bərpa etmək olar.","Lövhəni sil",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)await Safe(new Request{Op="deleteBoard",BoardId=b.Id,Revision=State.Revision}); });
  var boardMenuButton=Theme.IconBtn("","more",()=>boardMenu.Show(Cursor.Position),false);
  boardMenuButton.SetBounds(1048,16,44,44); boardMenuButton.Tag="boardMenu"; hero.Controls.Add(boardMenuButton); tips.SetToolTip(boardMenuButton,"Lövhə ayarları");
  Theme.IconBtn("Lövhə","board",()=>{if(mine!=null)mine.Checked=false;},false);
  // The toggle is as wide as its measured text plus 48 pixels of padding. Toggling it rebuilds the
  // columns with the "my tasks" filter applied.
  mine=new SoftToggle{Text="Mənim tapşırıqlarım",Appearance=System.Windows.Forms.Appearance.Button,FlatStyle=FlatStyle.Flat,BackColor=Color.White,ForeColor=Theme.Muted,TextAlign=ContentAlignment.MiddleCenter,Font=Theme.Font(9),
  Location=new Point(430,112),Size=new Size(TextRenderer.MeasureText("Mənim tapşırıqlarım",Theme.Font(9),Size.Empty,TextFormatFlags.SingleLine|TextFormatFlags.NoPadding).Width+48,44),Cursor=Cursors.Hand}; mine.FlatAppearance.BorderSize=0; mine.FlatAppearance.CheckedBackColor=Theme.Selected; mine.CheckedChanged+=delegate{ mine.ForeColor=mine.Checked?Theme.Ink:Theme.Muted; RenderColumns(); }; hero.Controls.Add(mine);
  var searchBox=new RoundPanel{Radius=22,Surface=Color.White,Border=Theme.Line,Location=new Point(32,112),Size=new Size(380,44)};
  searchBox.Paint+=delegate(object sender,PaintEventArgs e){ Art.Icon(e.Graphics,"search",new Rectangle(16,12,20,20),Theme.Muted); };
  hero.Controls.Add(searchBox);
  // Each text change rebuilds every lane with the new filter.
  search=new ReadableTextBox{BorderStyle=BorderStyle.None,Location=new Point(48,13),Width=318,BackColor=Color.White,ForeColor=Theme.Ink,Font=Theme.Font(9.5f)}; search.TextChanged+=delegate{RenderColumns();}; search.HandleCreated+=delegate{Art.Cue(search,"Tapşırıq və ya əməkdaş axtar...");}; tips.SetToolTip(search,"Başlıq, təsvir və ya əməkdaş adı ilə axtar"); searchBox.Controls.Add(search);
  var addLane=Theme.IconBtn("Siyahı əlavə et","plus",async()=>{var b=Current();if(b==null)return;string n=Theme.Ask(this,"Yeni siyahı","");if(n!=null)await Safe(new Request{Op="lane",BoardId=b.Id,Text=n});},false);
  addLane.Size=new Size(190,44); hero.Controls.Add(addLane);
  var palette=new PalettePicker{Selected=canvas.Palette,Location=new Point(980,84)};
  // Applies the picked palette at once and persists it to appearance.json, except in preview.
  palette.Picked += delegate(int index)
  {
   canvas.Palette=index; canvas.Invalidate(true);
   if(!preview) try{File.WriteAllText(Path.Combine(Program.DataDir,"appearance.json"),Json.Write(new Appearance{Palette=index}));}catch(Exception ex){Theme.Error(ex);}
  };
  hero.Controls.Add(palette);
  // Reflows the header area from its width. For example, at a width of 1200 the heading may grow
  // to 780 pixels, the tag row gets 760, and the search row sits 14 pixels below the tags, giving
  // a height of fy+62.
  Action titleLayout=delegate{ heading.MaximumSize=new Size(Math.Max(220,hero.Width-420),0); tagRow.Top=heading.Bottom+2; tagRow.Width=Math.Max(200,hero.Width-440); int fy=tagRow.Bottom+14; mine.Top=searchBox.Top=addLane.Top=fy; mine.Left=searchBox.Right+12; addLane.Left=hero.Width-28-addLane.Width; hero.Height=fy+44+18; boardMenuButton.Left=hero.Width-28-boardMenuButton.Width; newCard.Left=boardMenuButton.Left-12-newCard.Width; palette.Left=hero.Width-28-palette.Width; palette.Top=fy-6-palette.Height; };
  hero.Resize+=delegate{titleLayout();}; heading.TextChanged+=delegate{titleLayout();}; heading.SizeChanged+=delegate{titleLayout();}; Shown+=delegate{titleLayout();};
  // Resizing the lane strip adjusts lane heights immediately. ResizeLanes rebuilds the lanes only
  // when their computed width changes.
  columns=new SmoothFlow{Dock=DockStyle.Fill,AutoScroll=true,WrapContents=false,FlowDirection=FlowDirection.LeftToRight,Padding=new Padding(30,4,24,16),BackColor=Color.Transparent}; canvas.Controls.Add(columns); columns.BringToFront(); columns.Resize+=delegate{ResizeLanes();};
  InitializeBoardInteractions();
  if(!preview)
  {
   // File sharing listens on the connection port plus one. Port 65535 has no next port, so 47832
   // is used instead. A failure here is only reported in the status label, and Files stays null.
   try{Files=new PeerFiles(cfg.Key,Path.Combine(Program.DataDir,"shared-files"),cfg.Name,cfg.Port==65535?47832:cfg.Port+1);}
   catch(Exception ex){status.Text="Fayl paylaşımı açıla bilmədi: "+ex.Message;}
   noticeCursor=new NotificationCursor(Program.DataDir,config.Host,config.Port,config.Name);
   // The notification service is given callbacks to restore the window, open the notification list
   // and exit, which it can call from outside the form.
   notices=new NotificationService(this,Program.DataDir,delegate{RestoreWindow();},delegate{ShowNotifications();},delegate{ExitApp();});
  }
  // The first join and the polling timer start only after the window is visible, and never in
  // preview.
  Shown+= async delegate{ if(preview) return; await Initial(); };
  // A user close outside preview only hides the window and leaves it running in the background.
  // Every other close sets closing and stops polling, so late replies are no longer applied.
  FormClosing+=delegate(object sender,FormClosingEventArgs e){ if(!preview && !explicitExit && e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();notices.BackgroundHint();return;} closing=true; if(timer!=null)timer.Stop(); };
  // The notification service, file sharing and the in-process server are disposed once, after the
  // form has closed.
  FormClosed+=delegate(object sender,FormClosedEventArgs e){ if(notices!=null)notices.Dispose(); if(Files!=null)Files.Dispose(); if(server!=null)server.Dispose(); };
 }
 /// <summary>
 /// Resolves the selected board. If current names a missing or archived board, the first
 /// non-archived board is used, and the result is null when there is none.
 /// </summary>
 Board Current(){return State==null?null:(State.Boards.FirstOrDefault(x=>!x.Archived&&x.Id==current)??State.Boards.FirstOrDefault(x=>!x.Archived));}
 /// <summary>
 /// Joins, then announces the file-sharing port. A failure is shown as disconnected, but the
 /// polling timer is started in any case, so later ticks retry the connection.
 /// </summary>
 async Task Initial()
 {
  try
  {
   await Execute(new Request{Op="join"});
   if(Files!=null){await Execute(new Request{Op="presence",PeerPort=Files.Port});lastPresence=DateTime.UtcNow;}
  }
  catch(Exception ex)
  {
   status.Text="● Bağlantı yoxdur — "+ex.Message;
   status.ForeColor=Color.Firebrick;
  }
  timer=new Timer(); timer.Interval=3000; timer.Tick+=async delegate{await RefreshState();}; timer.Start();
 }
 /// <summary>
 /// The central path for every server operation. It stamps the identity, runs the call off the UI
 /// thread, validates the reply, turns a failed reply into an exception and applies any returned
 /// state.
 /// </summary>
 public async Task<Reply> Execute(Request r)
 {
  if(preview && localTransport==null)throw new Exception("Bu, görünüş nümunəsidir.");
  // Actor and credential are overwritten here, so callers never need to fill them in.
  r.Actor=config.Name; r.Credential=identityCredential;
  await requests.WaitAsync();
  try
  {
   // Chooses one transport per call: an injected transport (preview), the in-process server when
   // this machine hosts, and otherwise an encrypted network call to host and port.
   Func<Reply> call=delegate{ return localTransport!=null ? localTransport(r) : server!=null ? server.ApplyLocal(r) : Server.Call(config.Host,config.Port,cipher,r); };
   // The call runs on a worker thread. Because await resumes on the UI context, the code after it
   // can touch controls.
   Reply rr=await Task.Run(call);
   // Any reply with a protocol below 8 is rejected before its Ok flag is looked at.
   if(rr.Protocol<8)throw new Exception("Əsas kompüterdə əvvəlcə hum bal 1.50 versiyasını açın.");
   if(r.Op=="profile" || r.Op=="personStatus") { if(rr.Protocol<7)throw new Exception("Əvvəlcə əsas kompüterdə hum bal 1.50 versiyasını açın."); }
   if(!rr.Ok)throw new Exception(rr.Error);
   // The animation flags are set only after a successful reply, so a failed move or reorder does
   // not animate.
   if(r.Op=="reorderLane")animateLaneReorder=true;
   if(r.Op=="move" || r.Op=="status")animateCardId=r.Target;
   if(rr.State!=null && !closing)
   {
    // During a drag, rebuilding lanes would dispose the controls being dragged over, so Render is
    // deferred until DragVisual.Finished runs.
    State=rr.State; if(DragVisual.Active)pendingRender=true; else Render();
    if(StateUpdated!=null)StateUpdated();
    if(noticeCursor!=null && notices!=null)
    {
     // New assignment notices for this user are delivered from each new state. A failure here is
     // only recorded, so the request itself still succeeds.
     try{List<AssignmentNotice> incoming=noticeCursor.Accept(State,config.Name);if(incoming.Count>0)notices.Deliver(incoming);}
     catch(Exception noticeError){notices.RecordError(noticeError.Message);}
    }
   }
   if(!closing) {status.ForeColor=Theme.Muted;status.Text="● Qoşulub  ·  "+(config.IsHost?"Əsas server":config.Host)+":"+config.Port;}
   return rr;
  }
  finally
  {
   // Released in finally, so a failed or thrown call never blocks later requests.
   requests.Release();
  }
 }
 /// <summary>
 /// Fire-and-report wrapper for UI actions: errors are shown to the user instead of being thrown
 /// out of event handlers.
 /// </summary>
 async Task Safe(Request r) { try { await Execute(r); } catch(Exception ex) { Theme.Error(ex); } }
 /// <summary>
 /// One polling step. It re-announces presence when more than 30 seconds have passed, then asks for
 /// state newer than the current revision, or joins again if no state was ever received.
 /// </summary>
 async Task RefreshState()
 {
  // Skips the tick while a previous refresh is running, while closing, or during a drag.
  if(refreshing||closing||DragVisual.Active)return; refreshing=true;
  try
  {
   if(Files!=null && (DateTime.UtcNow-lastPresence).TotalSeconds>30){await Execute(new Request{Op="presence",PeerPort=Files.Port});lastPresence=DateTime.UtcNow;}
   Request root; if(State!=null){root=new Request{Op="get",Revision=State.Revision};}else{root=new Request{Op="join"};} await Execute(root);
  }
  catch(Exception ex){if(!closing){status.Text="● Bağlantı yoxdur. Dəyişiklik etmək üçün serverə qoşulun. "+Theme.Short(ex.Message,110);status.ForeColor=Color.Firebrick;}}
  finally{refreshing=false;}
 }
 /// <summary>
 /// Builds a text fingerprint of everything Render draws: the board, its lanes and cards, all board
 /// titles and open-task counts, members, profiles and calendar dates. If a field shown on screen is
 /// missing here, changes to it are not displayed until something else changes.
 /// </summary>
 string RenderSignature(Board b)
 {
  System.Text.StringBuilder s=new System.Text.StringBuilder();
  s.Append(b.Id).Append('|').Append(b.Title).Append('|').Append(b.LayoutVersion).Append('|').Append(b.Cards.Count);
  foreach(Lane li in b.Lists) s.Append('|').Append(li.Id).Append(li.Title).Append(li.Kind);
  foreach(Card c in b.Cards)
   s.Append('\n').Append(c.Id).Append(':').Append(c.Version).Append(':').Append(c.Title).Append(':').Append(c.ListId).Append(':').Append(c.Order).Append(':').Append(c.Due)
    .Append(':').Append(c.Priority).Append(':').Append(c.Complete).Append(':').Append(string.Join(",",Assignments.Names(c))).Append(':')
    .Append(c.Comments==null?0:c.Comments.Count).Append(':').Append(c.Progress==null?"":string.Join(",",c.Progress.Select(x=>x.Key+"="+x.Value))).Append(':').Append(c.Working==null?"":string.Join(",",c.Working));
  // Titles, archived flags and open-task counts of all boards are included because the sidebar
  // rows and badges show them.
  foreach(Board bb in State.Boards) s.Append('\n').Append(bb.Id).Append(bb.Title).Append(bb.Archived).Append(bb.Cards.Count(c=>!c.Complete));
  s.Append("\nM:").Append(string.Join(",",State.Members));
  foreach(MemberProfile p in State.Profiles) s.Append('\n').Append(p.Member).Append(p.DisplayName).Append(p.Photo==null?0:p.Photo.Length).Append(p.StatusAt);
  // The dates are sorted, so a different enumeration order alone does not change the signature.
  s.Append("\nD:").Append(string.Join(",",Schedule.Dates(State).OrderBy(x=>x)));
  return s.ToString();
 }
 /// <summary>
 /// Redraws the sidebar and the current board only when the signature changed. The sidebar is
 /// rebuilt from scratch and then RenderColumns rebuilds the lanes.
 /// </summary>
 void Render()
 {
  // People.Use runs before the signature check, and current is pinned to the resolved board so a
  // fallback choice sticks.
  People.Use(State); var b=Current(); if(b==null)return; current=b.Id;
  string signature=RenderSignature(b);
  if(signature==lastSignature)return; lastSignature=signature;
  foreach(var h in area.Controls.OfType<WorkspaceHeader>())h.Invalidate();
  boards.SuspendLayout();
  // The calendar is taken out before the dispose loop, so it survives and keeps its state.
  // RenderCalendar adds it back below the board card.
  if(scheduleCalendar!=null)boards.Controls.Remove(scheduleCalendar);
  foreach(Control c in boards.Controls.Cast<Control>().ToArray())c.Dispose();
  int bw=Math.Max(150,boards.ClientSize.Width-boards.Padding.Horizontal);
  var card=new RoundPanel{Surface=Color.White,Radius=26,Width=bw,Margin=new Padding(0,0,0,14),Tag="boardsCard"};
  var title=Theme.Label("Lövhələr",22,18,150,22,9,FontStyle.Bold); title.ForeColor=Theme.Muted; card.Controls.Add(title);
  var add=Theme.IconBtn("","plus",async()=>{string name=Theme.Ask(this,"Yeni lövhə","");if(name!=null)await Safe(new Request{Op="board",Text=name});},false);
  add.SetBounds(bw-54,10,36,36); add.Tag="boardAdd"; add.AccessibleName="Yeni lövhə yarat"; card.Controls.Add(add); add.BringToFront(); tips.SetToolTip(add,"Yeni lövhə yarat");
  // Rows start 56 pixels down and are 46 apart. For example, three boards plus an archive row give
  // yy=56+4×46=240 and a card height of 250.
  int yy=56;
  foreach(Board x in State.Boards.Where(y=>!y.Archived))
  {
   string id=x.Id;
   int n=x.Cards.Count(c=>!c.Complete);
   // Each row captures its own board Id, so clicking selects that board and redraws right away.
   var row=new NavRow(x.Title,"board",()=>{current=id;Render();},id==current){Badge=n>0?n.ToString():"",Location=new Point(10,yy),Size=new Size(bw-20,42),Tag="boardRow:"+id};
   var rowMenu=UiAppearance.Menu();
   rowMenu.Items.Add("Lövhəni sil",null,async delegate
   {
    if(MessageBox.Show(this,"“"+x.Title+"” lövhəsi siyahıdan silinsin? Sonradan bərpa etmək olar.","Lövhəni sil",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)
     await Safe(new Request{Op="deleteBoard",BoardId=id,Revision=State.Revision});
   });
   row.ContextMenuStrip=rowMenu;
   // Context menus are separate components, so each is disposed together with the row that owns
   // it.
   row.Disposed+=delegate{rowMenu.Dispose();};
   card.Controls.Add(row); yy+=46;
  }
  // The archive row appears only when at least one board is archived, and its badge shows how many
  // are.
  if(State.Boards.Any(x=>x.Archived))
  {
   int archived=State.Boards.Count(x=>x.Archived);
   NavRow archivedRow=new NavRow("Silinmişlər","trash",()=>ShowArchivedBoards(),false);
   archivedRow.Badge=archived.ToString();
   archivedRow.AccessibleName="Silinmiş lövhələr";
   archivedRow.Tag="archivedBoards";
   archivedRow.Location=new Point(10,yy);
   archivedRow.Size=new Size(bw-20,42);
   card.Controls.Add(archivedRow);
   yy+=46;
  }
  card.Height=yy+10;
  UiAppearance.Apply(card);
  boards.Controls.Add(card);
  RenderCalendar();
  boards.ResumeLayout(true);
  // The sidebar is re-fitted and then painted at once, so the rebuilt list does not flicker while
  // the lanes are being built.
  FitSidebar(boards.Parent);
  boards.Parent.Invalidate(true);
  boards.Parent.Update();
  heading.Text=b.Title; summary.Text=b.Cards.Count+" tapşırıq  ·  "+b.Cards.Count(c=>c.Complete)+" tamamlanıb"; tagRow.SetTags(new[]{b.Cards.Count+" tapşırıq",b.Cards.Count(c=>c.Complete)+" tamamlanıb"});
  RenderColumns();
 }
 /// <summary>
 /// Rebuilds every lane panel of the current board. It applies the search and "mine" filters, keeps
 /// the horizontal scroll position, and can animate lanes from their old positions after a reorder.
 /// </summary>
 void RenderColumns()
 {
  Board b=Current();if(b==null)return;
  // A running animation is stopped first, because its panels are about to be disposed.
  laneAnimator.Cancel();
  // Previous lane positions, keyed by lane Id, are recorded for the reorder animation. Lane Ids
  // must be unique on a board, or ToDictionary throws.
  Dictionary<string,Point> oldPositions=columns.Controls.OfType<RoundPanel>().Where(x=>x.Tag is string).ToDictionary(x=>(string)x.Tag,x=>x.Location);
  bool animate=animateLaneReorder;
  animateLaneReorder=false;
  int horizontalScroll=columns.HorizontalScroll.Value;
  columns.SuspendLayout(); foreach(Control c in columns.Controls.Cast<Control>().ToArray())c.Dispose();
  string q=search.Text.Trim();
  int w=LaneWidth(b);
  lastLaneWidth=w;
  int customIndex=0;
  foreach(Lane l in b.Lists)
  {
   var panel=new RoundPanel{Tag=l.Id,Width=w,Height=Math.Max(280,columns.ClientSize.Height-31),Surface=Color.White,Radius=28,Margin=new Padding(0,0,16,0),AllowDrop=true};
   Color accent=RoleInfo.LaneColor(l.Kind,l.Kind=="todo"||l.Kind=="doing"||l.Kind=="review"||l.Kind=="waiting"||l.Kind=="done"?0:customIndex++);
   // A card matches when the search text, compared case-insensitively in the current culture,
   // appears in its title, description or assignee display names, and, with "mine" on, when this
   // user is among its assignees.
   var items=b.Cards.Where(x=>x.ListId==l.Id&&(q.Length==0||(x.Title+" "+x.Description+" "+string.Join(" ",Assignments.Names(x).Select(People.Name))).IndexOf(q,StringComparison.CurrentCultureIgnoreCase)>=0)&&(!mine.Checked||Assignments.Has(x,config.Name))).OrderBy(x=>x.Order).ToList();
   var header=new LaneHeader{LaneId=l.Id,Title=l.Title,Count=items.Count,Accent=accent,Location=new Point(18,16),Size=new Size(w-36,38)};
   panel.Controls.Add(header);
   var laneMenu=UiAppearance.Menu();
   laneMenu.Items.Add("Siyahının adını dəyiş",null,async delegate{string n=Theme.Ask(this,"Siyahının adı",l.Title);if(n!=null)await Safe(new Request{Op="renameLane",BoardId=b.Id,Target=l.Id,Text=n});});
   if(l.Kind!="todo"&&l.Kind!="done")laneMenu.Items.Add("Sütunu sil",null,async delegate{await DeleteColumn(b,l);});
   header.ContextMenuStrip=laneMenu;
   header.Disposed+=delegate{laneMenu.Dispose();};
   tips.SetToolTip(header,"Siyahı ayarları üçün üç nöqtəyə basın");
   // The card list leaves 62 pixels at the top for the header and 62 at the bottom for the add
   // button, and is anchored so it stretches when the lane height changes.
   var flow=new SmoothFlow{Location=new Point(10,62),Size=new Size(w-20,panel.Height-124),AutoScroll=true,WrapContents=false,FlowDirection=FlowDirection.TopDown,AllowDrop=true,Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left,BackColor=panel.Surface};
   panel.Controls.Add(flow);
   foreach(Card c in items)
   {
    var tile=new CardTile(c){Width=flow.Width-16,Fill=accent,Margin=new Padding(0,0,0,10)}; tile.OpenCard+=card=>Open(b,card); flow.Controls.Add(tile);
    if(c.Id==animateCardId)tile.Pulse();
   }
   if(items.Count==0)
   {
    // The empty-lane text differs depending on whether a filter is active, so the user can tell
    // "no tasks" from "no matches".
    var empty=new EmptyLane(q.Length>0||mine.Checked?"Uyğun tapşırıq tapılmadı":"Tapşırıq yoxdur"){Width=flow.Width-16,Margin=Padding.Empty};
    flow.Controls.Add(empty);
   }
   var add=Theme.IconBtn("Tapşırıq əlavə et","plus",()=>Open(b,new Card{ListId=l.Id}),false);
   add.SetBounds(14,panel.Height-54,w-28,40);
   add.Anchor=AnchorStyles.Bottom|AnchorStyles.Left;
   add.BackColor=panel.Surface;
   add.ForeColor=Theme.Muted;
   add.TextAlign=ContentAlignment.MiddleLeft;
   add.FlatAppearance.BorderSize=0;
   add.Font=Theme.Font(9);
   panel.Controls.Add(add);
   // Drop handlers are attached after the tiles exist, because AttachLaneDrop wires each tile that
   // is already in the flow.
   AttachLaneDrop(b,l,panel,header,flow);
   columns.Controls.Add(panel);
  }
  // Roles that were removed from the board get a restore button after the last lane.
  if(b.RemovedRoles!=null)foreach(string role in b.RemovedRoles)
  {
   Button restore=Theme.Btn(Workflow.Label(role)+" · bərpa et",async()=>await Safe(new Request{Op="restoreLane",BoardId=b.Id,Extra=role}),false);restore.Size=new Size(216,42);columns.Controls.Add(restore);
  }
  columns.ResumeLayout();
  // The old scroll offset is restored only while it is still within the new scroll range.
  if(horizontalScroll<=columns.HorizontalScroll.Maximum)columns.AutoScrollPosition=new Point(horizontalScroll,0);
  animateCardId=null;
  if(animate)laneAnimator.Run(columns,oldPositions);
 }
 /// <summary>
 /// Asks for confirmation and then deletes the lane. The request carries the board's layout version
 /// for the server to compare against.
 /// </summary>
 async Task DeleteColumn(Board b,Lane lane)
 {
  if(MessageBox.Show(this,"“"+lane.Title+"” sütunu silinsin? İçindəki tapşırıqlar Görüləcək siyahısına keçəcək.","Sütunu sil",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)
  await Safe(new Request{Op="deleteLane",BoardId=b.Id,Target=lane.Id,Revision=b.LayoutVersion});
 }
 /// <summary>
 /// Splits the strip width over 1 to 6 lanes, clamped to between 264 and 330 pixels. For example, a
 /// width of 1200 with four lanes gives (1090/4)−16=256, which is raised to 264, while three lanes
 /// give 347, which is lowered to 330.
 /// </summary>
 int LaneWidth(Board b){int k=Math.Max(1,Math.Min(6,b.Lists.Count));return Math.Max(264,Math.Min(330,(columns.ClientSize.Width-54-56)/k-16));}
 /// <summary>
 /// Heights follow the resize at once. A 180 ms timer, restarted on every resize, rebuilds the
 /// lanes only if the computed lane width differs from the last one.
 /// </summary>
 void ResizeLanes(){foreach(RoundPanel p in columns.Controls.OfType<RoundPanel>())p.Height=Math.Max(280,columns.ClientSize.Height-31);if(laneTimer==null){laneTimer=new Timer{Interval=180};laneTimer.Tick+=delegate{laneTimer.Stop();Board b=Current();if(b!=null&&!closing&&LaneWidth(b)!=lastLaneWidth)RenderColumns();};}laneTimer.Stop();laneTimer.Start();}
 public void RestoreWindow(){if(IsDisposed)return;Show();WindowState=FormWindowState.Normal;Activate();}
 /// <summary>
 /// When this machine is the server, exiting requires confirmation because it stops the server. A
 /// client exits directly.
 /// </summary>
 void ExitApp()
 {
  if(server!=null && MessageBox.Show(this,"Server dayandırılsın və proqramdan tam çıxılsın? Əməkdaşların bağlantısı dayanacaq.","hum bal",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
  explicitExit=true;Close();
 }
 void ShowNotifications()
 {
  RestoreWindow();
  using(Form f=new Form{Text="Bildirişlər • "+config.Name,Size=new Size(820,580),StartPosition=FormStartPosition.CenterParent,BackColor=Color.White,Font=Theme.Font(10)})
  {
   Label info=Theme.Label("Sizə təyin olunan tapşırıqlar. Kartı açmaq üçün sətrə iki dəfə basın.",18,16,760,36);
   f.Controls.Add(info);
   ReadableListView list=new ReadableListView{Location=new Point(18,58),Size=new Size(765,345),View=View.Details,FullRowSelect=true,GridLines=false,BorderStyle=BorderStyle.None,BackColor=Color.White,Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right};
   list.Columns.Add("Tarix",145);list.Columns.Add("Təyin edən",150);list.Columns.Add("Tapşırıq",440);
   // Only notices addressed to this user, matched case-insensitively, are listed, in reverse of
   // their stored order.
   if(State!=null && State.Notifications!=null)foreach(AssignmentNotice n in State.Notifications.Where(x=>string.Equals(x.Recipient,config.Name,StringComparison.OrdinalIgnoreCase)).Reverse())
   {ListViewItem item=new ListViewItem(new[]{n.At,People.Name(n.Actor),n.Title});item.Tag=n;list.Items.Add(item);}
   list.DoubleClick += delegate
   {
    if(list.SelectedItems.Count==0||State==null)return;
    AssignmentNotice n=(AssignmentNotice)list.SelectedItems[0].Tag;
    // A notice whose board is archived or whose card is gone shows a message instead of opening.
    Board b=State.Boards.FirstOrDefault(x=>!x.Archived&&x.Id==n.BoardId);Card c=b==null?null:b.Cards.FirstOrDefault(x=>x.Id==n.CardId);
    if(c==null){MessageBox.Show("Kart artıq mövcud deyil.");return;}Open(b,c);
   };
   f.Controls.Add(list);
   // The box starts checked when there is no notification service, for example in preview.
   CheckBox sound=new CheckBox{Text="Bildiriş səsi",Location=new Point(20,419),Size=new Size(200,30),Checked=notices==null||notices.SoundEnabled,Anchor=AnchorStyles.Bottom|AnchorStyles.Left};
   sound.CheckedChanged+=delegate{if(notices!=null)notices.SetSound(sound.Checked);};
   f.Controls.Add(sound);
   Button people=Theme.Btn("Səs seçimi",delegate{ShowPeopleSettings();},false);
   people.SetBounds(240,415,170,36);people.Anchor=AnchorStyles.Bottom|AnchorStyles.Left;f.Controls.Add(people);
   Button test=Theme.Btn("Səs və bildirişi yoxla",delegate{if(notices!=null)notices.Test();},false);
   test.SetBounds(540,415,240,36);test.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;f.Controls.Add(test);
   Label hint=Theme.Label("X düyməsi proqramı arxa plana keçirir. Tam çıxış: saatın yanındakı TaskFlow işarəsi → Çıxış.\nWindows bildirişləri bağlıdırsa, Windows Settings → System → Notifications bölməsindən açın.",20,466,760,60,9);
   hint.ForeColor=Theme.Muted;hint.Anchor=AnchorStyles.Bottom|AnchorStyles.Left;f.Controls.Add(hint);
   f.ShowDialog(this);
  }
 }
 /// <summary>
 /// Counts the control itself plus all nested children, recursively.
 /// </summary>
 static int CountControls(Control c){int n=1;foreach(Control child in c.Controls)n+=CountControls(child);return n;}
 /// <summary>
 /// The dialog gets JSON copies of the board and card, so edits never touch State until a request
 /// returns new state. It is first shown invisibly to force layout and painting, the build and
 /// prepare times are appended to a log (except in preview, ignoring write errors), and then it is
 /// shown modally.
 /// </summary>
 void Open(Board b,Card c){var sw=System.Diagnostics.Stopwatch.StartNew();using(CardForm f=new CardForm(this,Json.Copy(b),Json.Copy(c))){long built=sw.ElapsedMilliseconds;f.Opacity=0;f.Show(this);Application.DoEvents();f.Update();long prepared=sw.ElapsedMilliseconds;f.Hide();f.Opacity=1;if(!preview)try{Directory.CreateDirectory(Program.DataDir);File.AppendAllText(Path.Combine(Program.DataDir,"open-timing.log"),DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+" version=1.50 built="+built+"ms prepared="+prepared+"ms controls="+CountControls(f)+"\r\n");}catch{}
  // Mono's ShowDialog disables every open form, this one too when it was shown before; the posted
  // call runs inside the modal loop and enables it again (on Windows it is enabled already).
  f.BeginInvoke(new Action(()=>f.Enabled=true));f.ShowDialog(this);}}
 void ShowMembers() { ShowPeople(); }
 void ShowText(string title,string text) { using(Form f=new Form{Text=title,Size=new Size(760,600),StartPosition=FormStartPosition.CenterParent,Font=Theme.Font(10)}) {f.Controls.Add(new ReadableTextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,Text=text,BackColor=Color.White,Font=Theme.Font(10)});f.ShowDialog(this);} }
 /// <summary>
 /// Lists this machine's non-loopback IPv4 addresses for members to connect to. A DNS failure
 /// leaves the list empty.
 /// </summary>
 void Network(){string ips="";try{ips=string.Join("\r\n",System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()).Where(x=>x.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork&&!System.Net.IPAddress.IsLoopback(x)).Select(x=>x.ToString()));}catch{} ShowText("Şəbəkə və paylaşma",(config.IsHost?"Bu kompüter əsas serverdir.\r\n\r\nƏməkdaşlar üçün server IP ünvanları:\r\n"+ips:"Server: "+config.Host)+"\r\nPort: "+config.Port+"\r\n\r\nKomanda açarını yalnız etibar etdiyiniz əməkdaşlarla paylaşın.\r\nAçarı görmək üçün proqramı bağlayıb Shift düyməsini basılı saxlayaraq yenidən açın.\r\n\r\nServer işlək və proqram açıq qalmalıdır. Şəbəkə seçimi Private olmalıdır. Windows Firewall bağlantını əngəlləyirsə, yalnız Private şəbəkə üçün icazə verin.\r\n\r\nMəlumat qovluğu (serverdə):\r\n"+Program.DataDir+"\r\n\r\nƏlaqə şifrələnir. Komanda açarı olan hər kəs bütün lövhələri oxuya və dəyişə bilər. Server digər əməkdaşların profilini idarə edir. Şərhləri yalnız müəllifi dəyişir.");}
 /// <summary>
 /// Writes the full workspace as UTF-8 without a byte-order mark to the chosen file.
 /// </summary>
 void Backup(){if(State==null)return;using(SaveFileDialog d=new SaveFileDialog{Filter="hum bal JSON (*.json)|*.json",FileName="ham-bal-ehtiyat-"+DateTime.Now.ToString("yyyy-MM-dd-HHmm")+".json"}){if(d.ShowDialog(this)==DialogResult.OK){try{File.WriteAllText(d.FileName,Json.Write(State),new System.Text.UTF8Encoding(false));MessageBox.Show("Ehtiyat nüsxə saxlandı.");}catch(Exception ex){Theme.Error(ex);}}}}
 /// <summary>
 /// Fills State with local sample data and renders it directly, without any server involved.
 /// </summary>
 public void Demo()
 {
  State=Workspace.Fresh(); State.Members.AddRange(new[]{"Aysel Məmmədova","Elvin Əliyev","Nigar Həsənova"}); current=State.Boards[0].Id; var b=State.Boards[0]; b.Title="Marketinq və dizayn";
  string[] names={"Yeni kampaniyanın vizual konsepti","Sosial media paylaşım planı","Saytın ana səhifəsini yenilə","Müştəri təqdimatını hazırla","Həftəlik hesabatı yoxla","Brend materiallarını təhvil ver"};
  for(int i=0;i<names.Length;i++)
  {
   // Card i gets the i-th lane role, and only the last card is complete. Assignees cycle through
   // the three members, priority alternates starting with the first value, and due dates run from
   // 1 to 6 days ahead.
   Card card=new Card{Title=names[i],ListId=Workflow.LaneFor(b,new[]{"todo","todo","doing","review","waiting","done"}[i]).Id,Complete=i==names.Length-1,Assignee=State.Members[i%3],Priority=i%2==0?"Yüksək":"Normal",Due=DateTime.Today.AddDays(i+1).ToString("yyyy-MM-dd"),Version=1,Description="Komanda ilə detalları razılaşdırın."};
   card.Checklist.Add(new Todo{Text="İlkin eskiz",Done=true}); card.Checklist.Add(new Todo{Text="Son baxış",Done=i==names.Length-1});
   if(i==0)
   {
    Assignments.Set(card,new[]{State.Members[0],State.Members[2]});card.Progress[State.Members[0]]="doing";card.Progress[State.Members[2]]="review";
    card.Comments.Add(new Note{Author=State.Members[0],Recipient=State.Members[1],Due=DateTime.Today.ToString("yyyy-MM-dd"),Text="Kampaniya üçün üç variant eskiz hazırla.",At="20.10 16:10"});
    card.Comments.Add(new Note{Author=State.Members[0],Recipient=State.Members[2],Due=DateTime.Today.AddDays(2).ToString("yyyy-MM-dd"),Text="Mətnləri yoxla.",At="20.10 16:12"});
    card.Files.Add(new SharedFile{Id="0123456789abcdef0123456789abcdef",Owner=State.Members[0],Name="eskiz-v1.png",Size=345000,At="20.10 16:30"});
    card.Messages.Add(new ChatMessage{Author=State.Members[1],Text="Konsept üzərində işə başladım, sabaha eskiz hazır olacaq.",At="20.10 16:40"});
    card.Messages.Add(new ChatMessage{Author=State.Members[0],Text="Əla, @Nigar Həsənova rəngləri də yoxlasın.",At="20.10 16:52"});
    card.Messages.Add(new ChatMessage{Author=State.Members[2],Text="Baxıram.",At="20.10 17:01"});
   }
   b.Cards.Add(card);
  }
  // A second, empty board is added, so the sidebar shows more than one board.
  State.Boards.Add(new Board{Title="Məhsul inkişafı"}); Render(); status.Text="NÜMUNƏ GÖRÜNÜŞÜ • Faktiki iş məlumatı deyil";
 }
 /// <summary>
 /// Wires lane drag-and-drop on the strip and hooks the static DragVisual callbacks to this form.
 /// </summary>
 void InitializeBoardInteractions()
 {
  columns.AllowDrop=true;
  columns.DragEnter+=OuterDrag;
  columns.DragOver+=OuterDrag;
  // Only lane drags are accepted on the strip itself. Card drops are handled by the lane panels.
  columns.DragDrop += async delegate(object s,DragEventArgs e)
  {
   if(!DragVisual.IsLane(e.Data))return;
   await DropLane(e);
  };
  columns.DragLeave += delegate{laneMarker=-1;columns.Invalidate();};
  columns.Paint+=delegate(object s,PaintEventArgs e)
  {
   if(laneMarker>=0)using(Pen pen=new Pen(Theme.Lime,3))e.Graphics.DrawLine(pen,laneMarker,12,laneMarker,Math.Max(20,columns.ClientSize.Height-25));
  };
  DragVisual.Scroll=ScrollDuringDrag;
  // After every drag the highlights are cleared, and a render deferred during the drag is
  // performed unless the form is closing.
  DragVisual.Finished=delegate
  {
   ClearDropHighlights();
   if(pendingRender && !closing){pendingRender=false;Render();}
  };
  // The static hooks are cleared on close, so DragVisual no longer calls into a disposed form.
  FormClosed+=delegate{laneAnimator.Dispose();DragVisual.Scroll=null;DragVisual.Finished=null;};
 }
 /// <summary>
 /// Returns the first other lane, left to right, whose horizontal midpoint lies right of the
 /// pointer, or null, which means the end. For example, with lanes at Left 30, 326 and 622 and a
 /// width of 280, a pointer at x=400 picks the lane at 326.
 /// </summary>
 string BeforeLane(string dragged,Point screen)
 {
  Point p=columns.PointToClient(screen);
  RoundPanel closest=columns.Controls.OfType<RoundPanel>().Where(x=>x.Tag is string && (string)x.Tag!=dragged).OrderBy(x=>x.Left).FirstOrDefault(x=>p.X<x.Left+x.Width/2);
  return closest==null?null:(string)closest.Tag;
 }
 /// <summary>
 /// Accepts only lanes of the current board and moves the insertion line to 8 pixels left of the
 /// target lane. Without a target, the line goes 8 pixels right of the rightmost other lane, or to
 /// x=30 when there is none.
 /// </summary>
 void OuterDrag(object sender,DragEventArgs e)
 {
  if(!DragVisual.IsLane(e.Data)){e.Effect=DragDropEffects.None;return;}
  string dragged=DragVisual.Id(e.Data); Board b=Current();
  if(b==null||!b.Lists.Any(x=>x.Id==dragged)){e.Effect=DragDropEffects.None;return;}
  e.Effect=DragDropEffects.Move;
  string before=BeforeLane(dragged,new Point(e.X,e.Y));
  RoundPanel r=columns.Controls.OfType<RoundPanel>().FirstOrDefault(x=>(string)x.Tag==before);
  int marker=r==null?columns.Controls.OfType<RoundPanel>().Where(x=>(string)x.Tag!=dragged).Select(x=>x.Right+8).DefaultIfEmpty(30).Max():r.Left-8;
  if(marker!=laneMarker){laneMarker=marker;columns.Invalidate();}
 }
 /// <summary>
 /// Sends the reorder request with the lane to insert before. An empty Extra means moving the lane
 /// to the end, and the layout version is sent for the server to compare.
 /// </summary>
 async Task DropLane(DragEventArgs e)
 {
  Board b=Current();if(b==null)return; string dragged=DragVisual.Id(e.Data); string before=BeforeLane(dragged,new Point(e.X,e.Y));
  e.Effect=DragDropEffects.Move; ClearDropHighlights();
  await Safe(new Request{Op="reorderLane",BoardId=b.Id,Target=dragged,Extra=before??"",Revision=b.LayoutVersion});
 }
 /// <summary>
 /// Finds the card to insert before, in the same way as BeforeLane but vertically, and outputs the
 /// marker Y: 6 pixels above that card, or 6 below the last tile, clamped inside the flow.
 /// </summary>
 string BeforeCard(FlowLayoutPanel flow,string dragged,Point screen,out int y)
 {
  Point p=flow.PointToClient(screen);
  CardTile[] tiles=flow.Controls.OfType<CardTile>().Where(x=>x.Card.Id!=dragged).OrderBy(x=>x.Top).ToArray();
  CardTile closest=tiles.FirstOrDefault(x=>p.Y<x.Top+x.Height/2);
  y=closest!=null?closest.Top-6:(tiles.Length>0?tiles[tiles.Length-1].Bottom+6:6);
  y=Math.Max(3,Math.Min(flow.ClientSize.Height-4,y));
  return closest==null?null:closest.Card.Id;
 }
 /// <summary>
 /// Makes one lane a drop target for cards of its board. Each lane has its own markerY captured by
 /// its handlers, and lane drags that pass over it are forwarded to the strip logic.
 /// </summary>
 void AttachLaneDrop(Board b,Lane lane,RoundPanel panel,LaneHeader header,FlowLayoutPanel flow)
 {
  int markerY=-1;
  flow.Paint+=delegate(object s,PaintEventArgs e)
  {
   if(markerY>=0)using(Pen p=new Pen(Theme.Lime,3)){e.Graphics.DrawLine(p,3,markerY,flow.ClientSize.Width-5,markerY);e.Graphics.FillEllipse(SystemBrushes.Highlight,0,markerY-3,6,6);}
  };
  DragEventHandler change=delegate(object s,DragEventArgs e)
  {
   // A lane dragged over a lane's contents is handled like a drag over the strip, and this lane's
   // card marker is hidden.
   if(DragVisual.IsLane(e.Data)){markerY=-1;flow.Invalidate();OuterDrag(s,e);return;}
   if(!DragVisual.IsCard(e.Data)){e.Effect=DragDropEffects.None;return;}
   string id=DragVisual.Id(e.Data);
   // Cards from another board are refused.
   if(!b.Cards.Any(x=>x.Id==id)){e.Effect=DragDropEffects.None;return;}
   e.Effect=DragDropEffects.Move;
   int y;BeforeCard(flow,id,new Point(e.X,e.Y),out y);if(markerY!=y){markerY=y;flow.Invalidate();}
   panel.Border=Color.FromArgb(94,181,131);panel.Invalidate();
  };
  DragEventHandler drop=async delegate(object s,DragEventArgs e)
  {
   if(DragVisual.IsLane(e.Data)){await DropLane(e);return;}
   if(DragVisual.IsCard(e.Data))
  {
   string id=DragVisual.Id(e.Data);
   Card card=b.Cards.FirstOrDefault(x=>x.Id==id);
   if(card!=null)
   {
    string before=BeforeCard(flow,id,new Point(e.X,e.Y),out int y);
    e.Effect=DragDropEffects.Move;markerY=-1;flow.Invalidate();ClearDropHighlights();
    // The move is sent with the target lane, the card to insert before (null means the end) and
    // the card's version.
    await Safe(new Request{Op="move",BoardId=b.Id,Target=id,Extra=lane.Id,Before=before,Revision=card.Version});
   }
   }
  };
  // Child controls receive drag events themselves instead of passing them to the panel, so every
  // one of them gets the same handlers.
  Control[] controls=new Control[]{panel,header,flow}.Concat(flow.Controls.Cast<Control>()).Concat(panel.Controls.OfType<Button>()).ToArray();
  foreach(Control c in controls)
  {
   c.AllowDrop=true;
   c.DragEnter+=change; c.DragOver+=change; c.DragDrop+=drop;
   c.DragLeave+=delegate{markerY=-1;flow.Invalidate();panel.Border=Color.Transparent;panel.Invalidate();};
  }
  foreach(CardTile tile in flow.Controls.OfType<CardTile>())
  {
   Card card=tile.Card;
   // The tooltip lists the assignees' display names, or a not-assigned note, plus each member's
   // started role on the card.
   tips.SetToolTip(tile,"Məsul şəxslər: "+(Assignments.Names(card).Count==0?"təyin edilməyib":string.Join(", ",Assignments.Names(card).Select(People.Name)))+string.Concat(Collaboration.Started(card).Select(x=>"\n"+People.Name(x.Key)+": "+RoleInfo.Label(x.Value)))+"\nKartı tutub siyahılar arasında və ya siyahı daxilində sürüşdürün.");
   ContextMenuStrip menu=UiAppearance.Menu();
   // The status menu offers only the roles that exist as lanes on this board.
   foreach(string role in new[]{"doing","review","waiting","done"})
   {
    if(b.Lists.Any(x=>x.Kind==role))
    {
     string target=role;
     menu.Items.Add(role=="doing"?"İcraya başla":role=="review"?"Yoxlamaya göndər":role=="waiting"?"Gözləmədə":"Tamamla",null,async delegate{await Safe(new Request{Op="status",BoardId=b.Id,Target=card.Id,Extra=target,Revision=card.Version});});
    }
   }
   tile.ContextMenuStrip=menu;
   tile.Disposed+=delegate{menu.Dispose();};
  }
 }
 void ClearDropHighlights()
 {
  laneMarker=-1;columns.Invalidate();
  foreach(RoundPanel p in columns.Controls.OfType<RoundPanel>()){p.Border=Color.Transparent;p.Invalidate();}
 }
 /// <summary>
 /// Auto-scrolls during a drag. Within 42 pixels of the strip's left or right edge it moves 13
 /// pixels per call, and within 38 pixels of a lane list's top or bottom it moves 11 pixels.
 /// </summary>
 void ScrollDuringDrag(Point screen)
 {
  if(closing||columns.IsDisposed)return;
  Rectangle outer=columns.RectangleToScreen(columns.ClientRectangle);
  if(!outer.Contains(screen))return;
  // AutoScrollPosition reads back as negative offsets, so it is negated before adding the speed.
  int pos=-columns.AutoScrollPosition.X;
  int speed=screen.X<outer.Left+42?-13:screen.X>outer.Right-42?13:0;
  // The largest reachable offset is Maximum−LargeChange+1, never less than 0.
  int maxH=Math.Max(0,columns.HorizontalScroll.Maximum-columns.HorizontalScroll.LargeChange+1);
  if(speed!=0)columns.AutoScrollPosition=new Point(Math.Max(0,Math.Min(maxH,pos+speed)),0);
  foreach(RoundPanel panel in columns.Controls.OfType<RoundPanel>())
   foreach(FlowLayoutPanel flow in panel.Controls.OfType<FlowLayoutPanel>())
   {
    Rectangle inner=flow.RectangleToScreen(flow.ClientRectangle);
    if(!inner.Contains(screen))continue;
    int vertical=screen.Y<inner.Top+38?-11:screen.Y>inner.Bottom-38?11:0;
    if(vertical!=0)
    {
     int vpos=-flow.AutoScrollPosition.Y;
     int maxV=Math.Max(0,flow.VerticalScroll.Maximum-flow.VerticalScroll.LargeChange+1);
     flow.AutoScrollPosition=new Point(0,Math.Max(0,Math.Min(maxV,vpos+vertical)));
    }
   }
 }
 /// <summary>
 /// A single calendar instance is reused across renders and created again only after disposal, so
 /// its Picked handler is attached once.
 /// </summary>
 void RenderCalendar()
 {
  if(scheduleCalendar==null||scheduleCalendar.IsDisposed){scheduleCalendar=new SidebarCalendar();scheduleCalendar.Picked+=ShowDayAgenda;}
  scheduleCalendar.SetDates(Schedule.Dates(State));
  boards.Controls.Add(scheduleCalendar);
 }
 void ShowDayAgenda(DateTime date)
 {
  // Opens the day's schedule and, when an item is chosen, opens its card if the board and card
  // still exist.
  using(DayAgendaForm agenda=new DayAgendaForm(date,Schedule.ForDay(State,date)))
   if(agenda.ShowDialog(this)==DialogResult.OK && agenda.SelectedItem!=null)
   {
    Board board=State.Boards.FirstOrDefault(x=>x.Id==agenda.SelectedItem.BoardId);
    Card card=board==null?null:board.Cards.FirstOrDefault(x=>x.Id==agenda.SelectedItem.CardId);
    if(card!=null)Open(board,card);
   }
 }
 public void ShowPeopleSettings()
 {
  if(State==null)return;
  // The dialog sends its changes through Execute, so their replies update State like any other
  // request.
  using(PeopleSettingsForm dialog=new PeopleSettingsForm(State,config.Name,notices,r=>Execute(r),preview))
   dialog.ShowDialog(this);
  Invalidate(true);
 }
 /// <summary>
 /// Lists members with their status. A three-second timer rebuilds the rows while the dialog is
 /// open, and the host also gets an edit button for each member.
 /// </summary>
 void ShowPeople()
 {
  if(State==null)return;
  using(Form f=new Form{Text="Əməkdaşlar və statuslar",ClientSize=new Size(470,560),StartPosition=FormStartPosition.CenterParent,BackColor=Color.White,Font=Theme.Font(10),Icon=Art.AppIcon})
  {
   SmoothFlow rows=new SmoothFlow{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(16)};
   f.Controls.Add(rows);
   FlowLayoutPanel tools=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=64,Padding=new Padding(16,10,0,0)};
   f.Controls.Add(tools);
   Action render=null;
   render=delegate
   {
    foreach(Control c in rows.Controls.Cast<Control>().ToArray())c.Dispose();
    foreach(string m in State.Members)
    {
     string id=m;
     MemberProfile profile=People.Find(State,id);
     ProfileBadge b=new ProfileBadge{Person=id,Subtitle=People.Active(profile)?"Statusu oxumaq üçün basın":"Status yoxdur",Size=new Size(407,62),Cursor=Cursors.Hand,AccessibleName=People.Name(id)};
     b.Click+=delegate{ShowPersonStatus(id);};
     if(config.IsHost)
     {
      b.Width=310;
      Panel row=new Panel{Size=new Size(422,66)};row.Controls.Add(b);
      Button edit=Theme.Btn("Dəyiş",delegate{EditMemberProfile(id);},false);
      edit.SetBounds(320,10,90,38);edit.AccessibleName=People.Name(id)+" profilini dəyiş";row.Controls.Add(edit);
      rows.Controls.Add(row);
     }
     else rows.Controls.Add(b);
    }
   };
   // After a member is added the list is rebuilt at once, without waiting for the next timer tick.
   Button member=Theme.Btn("+ Əməkdaş əlavə et",async delegate{string n=Theme.Ask(f,"Əməkdaşın adı","");if(n!=null){await Safe(new Request{Op="member",Text=n});render();}},false);
   member.Width=190;tools.Controls.Add(member);
   Button self=Theme.Btn("Profilim və statusum",delegate{ShowPeopleSettings();render();},false);
   self.Width=225;tools.Controls.Add(self);
   render();
   Timer refresh=new Timer{Interval=3000};
   refresh.Tick+=delegate{if(!f.IsDisposed)render();};
   // The refresh timer is disposed when the dialog closes, so it stops rebuilding rows.
   f.FormClosed+=delegate{refresh.Dispose();};
   refresh.Start();
   f.ShowDialog(this);
  }
 }
 void ShowPersonStatus(string member)
 {
  ShowMemberProfile(member);
 }
 /// <summary>
 /// For a member without an active status, this opens this user's own settings when it is their own
 /// entry, and otherwise shows a message.
 /// </summary>
 void LegacyShowPersonStatus(string member)
 {
  MemberProfile p=People.Find(State,member);
  if(!People.Active(p))
  {
   if(string.Equals(member,config.Name,StringComparison.OrdinalIgnoreCase))ShowPeopleSettings();
   else MessageBox.Show(this,"Bu əməkdaşın aktiv statusu yoxdur.",People.Name(member));
   return;
  }
  using(Form f=new Form{Text=People.Name(member)+" • Status",ClientSize=new Size(480,400),StartPosition=FormStartPosition.CenterParent,BackColor=Theme.Bg,Font=Theme.Font(10),Icon=Art.AppIcon})
  {
   f.Controls.Add(new ProfileBadge{Person=member,Subtitle="24 saatlıq mətn statusu",Location=new Point(24,20),Size=new Size(432,60)});
   ReadableTextBox text=new ReadableTextBox{Text=p.StatusText,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,Location=new Point(24,100),Size=new Size(432,224),BackColor=Color.White,ForeColor=Theme.Ink,Font=Theme.Font(13),BorderStyle=BorderStyle.None};
   f.Controls.Add(text);
   // An unparseable status time leaves the date label empty.
   DateTimeOffset d;string date=DateTimeOffset.TryParse(p.StatusAt,out d)?d.ToLocalTime().ToString("dd.MM.yyyy HH:mm"):"";
   f.Controls.Add(Theme.Label(date,24,350,400,25,9));
   f.ShowDialog(this);
  }
 }
 /// <summary>
 /// Sets the board card, its rows, its add button and the calendar to the current usable width of
 /// the board list, with a minimum of 150 pixels.
 /// </summary>
 void FitSidebar(Control sidebar)
 {
  int w=Math.Max(150,boards.ClientSize.Width-boards.Padding.Horizontal);
  foreach(Control c in boards.Controls)
  {
   if(c is RoundPanel && c.Tag as string=="boardsCard")
   {
    c.Width=w;
    foreach(Control child in c.Controls)
    {
     if(child.Tag as string=="boardAdd")child.Left=w-54;
     else if(child is NavRow)child.Width=w-20;
    }
   }
   else if(c==scheduleCalendar){c.Width=w;}
  }
  boards.Invalidate(true);
 }
 /// <summary>
 /// Shows the archived boards and restores the one chosen. The dialog is disposed in finally,
 /// because the await happens inside the try block.
 /// </summary>
 async void ShowArchivedBoards()
 {
  ArchivedBoardsForm f=State==null?null:new ArchivedBoardsForm(State.Boards);
  try
  {
   if(f!=null && f.ShowDialog(this)==DialogResult.OK && !string.IsNullOrEmpty(f.SelectedBoardId))
    await Safe(new Request{Op="restoreBoard",BoardId=f.SelectedBoardId});
  }
  finally
  {
   if(f!=null)f.Dispose();
  }
 }
 /// <summary>
 /// A non-host may edit only their own profile. The host also gets an action that resets a member's
 /// device permission after confirmation.
 /// </summary>
 public void EditMemberProfile(string id)
 {
  if(!config.IsHost && id!=config.Name)return;
  using(PeopleSettingsForm dialog=new PeopleSettingsForm(State,config.Name,notices,r=>Execute(r),preview,id,config.IsHost?new Action(async delegate
  {
   if(MessageBox.Show(this,"Bu əməkdaşın yeni kompüterdən qoşulmasına icazə verilsin? Köhnə cihazın icazəsi ləğv olunacaq.","Cihaz icazəsi",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
   try{await Execute(new Request{Op="resetMemberAccess",Target=id});MessageBox.Show(this,"İcazə yeniləndi. Əməkdaş tətbiqi yenidən açsın.");}
   catch(Exception ex){Theme.Error(ex);}
  }):null))
   dialog.ShowDialog(this);
 }
 /// <summary>
 /// Shows a member's profile with an edit action only for the host or for the user's own entry,
 /// then marks the member as seen and repaints.
 /// </summary>
 public void ShowMemberProfile(string id)
 {
  if(State==null)return;
  using(MemberProfileForm dialog=new MemberProfileForm(State,id,!config.IsHost&&id!=config.Name?null:new Action(delegate{EditMemberProfile(id);})))
   dialog.ShowDialog(this);
  People.MarkSeen(id,!preview);
  Invalidate(true);
 }
}
}
