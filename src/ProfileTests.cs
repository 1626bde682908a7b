/*
 * Exercises profiles, statuses, avatars and notification sounds at two levels. Backend drives a
 * Store directly through a Send helper that stamps each Request with an actor. It then reopens the
 * same file and starts a Server to show that the data persists and reaches another client. UI
 * builds a MainForm over a Store, edits through the real settings controls and waits on the
 * message loop with Pump. It writes PASS lines or the exception to profile-ui-results.txt and
 * returns 0 or 1. All walks the control tree to find controls, and Capture saves screenshots
 * beside the results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace TaskFlow
{
public static class ProfileTests
{
 /// <summary>
 /// The steps depend on each other in order: the prepared photo, the status set here and the
 /// snapshot reloaded from the file feed the later network, avatar and cache checks.
 /// </summary>
 public static void Backend(string dir)
 {
  Action<bool,string> Check=Program.Check;
  var file=Path.Combine(dir,"profiles.json"); var store=new Store(file);
  // Send overwrites Actor on the Request it is given, so the test never sets Actor itself, and
  // every call goes to the same Store and its file.
  Func<string,Request,Reply> Send=(who,r)=>{r.Actor=who;return store.Apply(r);};
  // Only Aysel's join reply is kept, because its state supplies the board for the fixture card;
  // Elvin joins so a second member exists for the cross-member and network checks.
  var state=Send("Aysel",new Request{Op="join"}).State; Send("Elvin",new Request{Op="join"});
  var board=state.Boards[0]; var task=new Card{Title="Profil dəyişəndə saxlanır",ListId=board.Lists[0].Id,Assignee="Aysel"};
  Check(Send("Aysel",new Request{Op="save",BoardId=board.Id,Card=task}).Ok,"profile fixture task saved");
  // The 400x300 crimson image is not square, so PreparePhoto gets a source to crop; Crimson
  // (220,20,60) is what later makes the avatar centre pass R>140 and G<100.
  var img=Path.Combine(dir,"profile-photo.png"); using(var b=new Bitmap(400,300)){using(var g=Graphics.FromImage(b))g.Clear(Color.Crimson);b.Save(img);}
  var photo=People.PreparePhoto(img);
  var r=Send("Aysel",new Request{Op="profile",Text="Aysel Məmmədova",Extra=photo});
  Check(r.Ok,"profile name and cropped photo saved");
  Check(r.State.Members.Contains("Aysel")&&Assignments.Has(r.State.Boards[0].Cards[0],"Aysel"),"display name change preserves task assignments and identity");
  Check(!Send("Elvin",new Request{Op="profile",Target="Aysel",Text="Başqa ad"}).Ok,"profile update cannot target another member");
  Check(!Send("Naməlum",new Request{Op="profile",Text="Ad"}).Ok,"unjoined actor cannot change profiles");
  Check(!Send("Aysel",new Request{Op="profile",Text="",Extra=photo}).Ok,"empty profile name rejected");
  Check(!Send("Aysel",new Request{Op="profile",Text="Ad",Extra="invalid image"}).Ok,"invalid photo rejected");
  // A 501-character status is expected to fail, while the next call with a short text succeeds.
  Check(!Send("Aysel",new Request{Op="personStatus",Text=new string('x',501)}).Ok,"oversized status rejected");
  r=Send("Aysel",new Request{Op="personStatus",Text="Bugünkü dizaynlar hazırdır."});
  var status=People.Find(r.State,"Aysel");
  Check(r.Ok && People.Active(status) && !string.IsNullOrEmpty(status.Photo),"text status has server timestamp and preserves photo");
  // These timestamp edits touch only the object from the reply, so they test Active's window
  // locally in round-trip "O" format: 25 hours old and 1 hour ahead must both count as inactive.
  status.StatusAt=DateTimeOffset.UtcNow.AddHours(-25).ToString("O"); Check(!People.Active(status),"status expires after 24 hours");
  status.StatusAt=DateTimeOffset.UtcNow.AddHours(1).ToString("O"); Check(!People.Active(status),"future timestamp cannot create an active status");
  // A fresh Store over the same file stands in for a restart; the status set through Send must
  // still be active in what it loads.
  var loaded=new Store(file).Apply(new Request{Op="get",Actor="Elvin"}).State;
  Check(People.Active(People.Find(loaded,"Aysel")) && People.Find(loaded,"Aysel").DisplayName=="Aysel Məmmədova","profile photo and status survive restart");
  // Port 0 is passed and the port actually used is read back from server.Port; the Cipher is built
  // from the same key string the server was given.
  using(var server=new Server("profile-network-test-123",0,file)){
   var snap=Server.Call("127.0.0.1",server.Port,new Cipher("profile-network-test-123"),new Request{Op="join",Actor="Elvin"});
   Check(snap.Ok && People.Find(snap.State,"Aysel").Photo==photo,"profile and status sync to another network client");}
  r=Send("Aysel",new Request{Op="personStatus",Text=""});
  Check(!People.Active(People.Find(r.State,"Aysel")),"status can be deleted immediately");
  // The lowercase actor "aysel" must still be accepted as the owner of Aysel's status.
  Check(Send("aysel",new Request{Op="personStatus",Text=""}).Ok,"own status is edited when the name differs only in letter case");
  // loaded was read before the status was deleted, so the directory filled from it still holds an
  // active status for Name, HasStatus and Paint.
  People.Use(loaded);
  Check(People.Name("Aysel")=="Aysel Məmmədova" && People.HasStatus("Aysel"),"shared profile directory resolves display name and active status");
  // The avatar occupies 2..62. Its centre (32,32) must show the red photo. Near the top edge,
  // (32,4) must have green below 220, where the white background alone would give 255.
  using(var b=new Bitmap(64,64)){using(var g=Graphics.FromImage(b)){g.Clear(Color.White);People.Paint(g,new Rectangle(2,2,60,60),"Aysel");} b.Save(Path.Combine(dir,"photo-status-ring.png"));
   var mid=b.GetPixel(32,32); Check(mid.R>140 && mid.G<100,"profile photo renders inside circular avatar");
   Check(b.GetPixel(32,4).G<220,"active status paints colored ring around photo");}
  // A photo replaced in the same profile object is drawn anew once Use runs on that workspace again.
  var blue=Path.Combine(dir,"profile-photo-blue.png"); using(var b=new Bitmap(40,40)){using(var g=Graphics.FromImage(b))g.Clear(Color.RoyalBlue);b.Save(blue);}
  People.Find(loaded,"Aysel").Photo=People.PreparePhoto(blue); People.Use(loaded);
  // RoyalBlue has a blue value of 225, so B>140 at the centre shows the new photo was drawn rather
  // than the earlier crimson one.
  using(var b=new Bitmap(64,64)){using(var g=Graphics.FromImage(b))People.Paint(g,new Rectangle(2,2,60,60),"Aysel"); Check(b.GetPixel(32,32).B>140,"a photo changed in place replaces the cached avatar");}
  var sounds=NoticeSounds.Choices(); Check(sounds.Count==8,"all eight supplied notification sounds packaged");
  // SoundPlayer.Load throws on a missing or invalid WAV, so reaching the following Check(true)
  // means every listed sound loaded.
  foreach(var s in sounds) using(var player=new System.Media.SoundPlayer(NoticeSounds.Resolve(s.File))) player.Load();
  Check(true,"all packaged sounds load as valid WAV");
  // A relative path that climbs out with ".." must make Resolve throw.
  bool blocked=false; try{NoticeSounds.Resolve("..\\other.wav");}catch{blocked=true;}
  Check(blocked,"sound selection is restricted to packaged files");
  var prefs=Path.Combine(dir,"sound-prefs");
  // The prefs are saved muted with the last sound, reloaded, unmuted and saved again, so the check
  // shows that toggling mute keeps the chosen file.
  NoticeSounds.Save(prefs,new NoticePreferences{SoundEnabled=false,SoundFile=sounds.Last().File});
  var pref=NoticeSounds.Load(prefs); pref.SoundEnabled=true; NoticeSounds.Save(prefs,pref);
  Check(NoticeSounds.Load(prefs).SoundFile==sounds.Last().File && NoticeSounds.Load(prefs).SoundEnabled,"sound choice persists when mute is toggled and preferences reload");
  People.Use(null);
 }
 /// <summary>
 /// The local Check throws on the first failure, so results lists only the passes before it, and
 /// the catch writes the exception text in place of the list.
 /// </summary>
 public static int UI(string dir)
 {
  var results=new List<string>();
  void Check(bool ok,string text){if(!ok) throw new Exception(text); results.Add("PASS: "+text);}
  try
  {
   Directory.CreateDirectory(dir);
   var cfg=new Settings{Name="Aysel Məmmədova",IsHost=true,Key="profile-ui-test-key"};
   var store=new Store(Path.Combine(dir,"ui-workspace.json"));
   // The actor joins the store directly before the form exists, so the form's own join finds the
   // member already present.
   store.Apply(new Request{Op="join",Actor=cfg.Name});
   using(var main=new MainForm(cfg,null,true,r=>store.Apply(r)))
   {
    // Execute returns a task; Pump spins the message loop until it completes, and GetResult then
    // rethrows any failure from it.
    var initial=main.Execute(new Request{Op="join"}); Pump(()=>initial.IsCompleted); initial.GetAwaiter().GetResult(); main.Show(); Application.DoEvents(); SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
     using(var settings=new PeopleSettingsForm(main.State,cfg.Name,null,r=>main.Execute(r),true,null,null))
      { settings.Show(main); Application.DoEvents(); SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
       // The controls are found by their Azerbaijani AccessibleName and button text, so changing
       // those strings in the form breaks these lookups.
       var nameBox=All(settings).OfType<TextBox>().First(x=>x.AccessibleName=="Ad və soyad"); nameBox.Text="Aysel Yeni Soyad";
       All(settings).OfType<Button>().First(x=>x.Text=="Yadda saxla").PerformClick(); Pump(()=>People.Find(main.State,cfg.Name)!=null);
       // Saving counts as finished only when the button text changes to the saved label; on
       // timeout, the info callback lists every button's text and enabled state.
       Pump(()=>All(settings).OfType<Button>().Any(x=>x.Text=="Saxlandı ✓"),()=>string.Join(" | ",All(settings).OfType<Button>().Select(x=>x.Text+":"+x.Enabled)));
       Check(People.Name(cfg.Name)=="Aysel Yeni Soyad","settings saves display name through server");
       // The tab indexes are assumed to be fixed: 2 is status, 1 is sound and 0 is profile.
       var tabs=All(settings).OfType<TabControl>().Single(); tabs.SelectedIndex=2; Application.DoEvents(); SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
       var statusBox=All(settings).OfType<TextBox>().First(x=>x.AccessibleName=="Status mətni"); statusBox.Text="Komanda ilə paylaşılmış mətn statusu";
       All(settings).OfType<Button>().First(x=>x.Text=="Status paylaş").PerformClick(); Pump(()=>People.HasStatus(cfg.Name)); Pump(()=>All(settings).OfType<Button>().Any(x=>x.Text=="Paylaşıldı ✓"));
       Check(People.HasStatus(cfg.Name),"status button publishes text and activates avatar ring");
       Capture(settings,Path.Combine(dir,"status-settings.png"));
       tabs.SelectedIndex=1; Application.DoEvents(); SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
       Check(All(settings).OfType<ComboBox>().Single().Items.Count==8,"settings shows all notification sound choices");
       Capture(settings,Path.Combine(dir,"sound-settings.png"));
       tabs.SelectedIndex=0; Application.DoEvents(); SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); Capture(settings,Path.Combine(dir,"profile-settings.png"));
       settings.Close(); }
     // The font is 23*scale/100 points (23, 28.75, 34.5), and the text holds tall and descending
     // letters. The original title is restored at the end because the next pass finds the label by
     // the board title.
     foreach(var scale in new[]{100,125,150}){ main.Size=new Size(1366,768); var title=All(main).OfType<Label>().First(x=>x.Text==main.State.Boards[0].Title); title.Font=Theme.Font(23*scale/100f,FontStyle.Bold); title.Text="Samsung g y p Əə"; Application.DoEvents(); SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); Check(title.Height>=title.PreferredSize.Height,"board title reserves full font height at "+scale+" percent"); var summary=All(main).OfType<TagRow>().First(); Check(summary.Top>=title.Bottom,"board summary does not overlap title at "+scale+" percent"); Capture(main,Path.Combine(dir,"notebook-"+scale+".png")); title.Text=main.State.Boards[0].Title; }
    // The preselected name is the member identity cfg.Name, which must survive the earlier
    // display-name change.
    using(var picker=new MemberPicker(main.State.Members,new[]{cfg.Name})) { picker.Show(); Check(picker.SelectedNames.Single()==cfg.Name,"renamed member picker retains original assignment identity"); }
    main.Close();
   }
   File.WriteAllText(Path.Combine(dir,"profile-ui-results.txt"),"ALL PROFILE UI TESTS PASSED\r\n"+string.Join("\r\n",results));return 0;
  }catch(Exception ex){File.WriteAllText(Path.Combine(dir,"profile-ui-results.txt"),ex.ToString());return 1;}
 }
 /// <summary>
 /// Polls for up to 8 seconds with 10 ms sleeps, then checks done once more before throwing, so a
 /// condition met on the last step still passes.
 /// </summary>
 static void Pump(Func<bool> done,Func<string> info=null)
 {var until=DateTime.UtcNow.AddSeconds(8); while(!done() && DateTime.UtcNow<until){Application.DoEvents(); SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); Thread.Sleep(10);} if(!done()) throw new Exception("UI save timed out: "+(info==null?"":info()));}
 static void Capture(Form form,string path){using(var b=new Bitmap(form.Width,form.Height)) {form.DrawToBitmap(b,new Rectangle(Point.Empty,form.Size)); b.Save(path);}}
 /// <summary>
 /// Yields depth-first and lazily, each parent before its children.
 /// </summary>
 static IEnumerable<Control> All(Control parent){foreach(Control c in parent.Controls){ yield return c; foreach(var child in All(c)) yield return child;}}
}
}
