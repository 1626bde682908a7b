/*
 * Keeps per-assignee workflow statuses on cards and moves each card to the lane that matches them.
 * It also records where members can be reached for file sharing and applies note, file and chat
 * operations to a card. SetProgress calls Normalize, edits Progress, then calls Recompute, which
 * places the card through Workflow. SyncProgress goes the other way and derives statuses from the
 * card's current lane. Apply branches on the request's operation: note edits and file operations
 * return early, and every other operation is handled as a new or edited chat message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TaskFlow {
 public static class Collaboration {
  /// <summary>
  /// Recompute uses the position in this array as priority, so the earliest active status wins.
  /// </summary>
  public static readonly string[] Order=new[]{"todo","doing","review","waiting","done"};
  /// <summary>
  /// Null becomes empty. Length is checked after trimming, and too-long text throws rather than
  /// being truncated.
  /// </summary>
  static string Clean(string value,int max){ value=(value??"").Trim(); if(value.Length>max)throw new Exception("Mətn ən çox "+max+" simvol ola bilər."); return value; }
  /// <summary>
  /// Rejects ports below 1024 and unparseable addresses. Each member has one entry, which is
  /// updated in place; it stores the parsed address text and a UTC round-trip timestamp.
  /// </summary>
  public static void Presence(Workspace w,Request r,string actor,bool isHost=false){ System.Net.IPAddress address; if(r.PeerPort<1024||r.PeerPort>65535||!System.Net.IPAddress.TryParse(r.RemoteHost,out address))throw new Exception("Fayl paylaşımı ünvanı düzgün deyil."); if(w.Peers==null)w.Peers=new List<PeerPresence>(); var p=w.Peers.FirstOrDefault(x=>x.Member==actor); if(p==null){p=new PeerPresence{Member=actor};w.Peers.Add(p);} p.IsServer=isHost; p.Host=address.ToString(); p.Port=r.PeerPort; p.At=DateTimeOffset.UtcNow.ToString("O"); }
  /// <summary>
  /// A case-insensitive Progress entry wins. Otherwise a name in the Working list counts as
  /// "doing", and "" means no status.
  /// </summary>
  public static string RoleFor(Card c,string person){ if(c.Progress!=null)foreach(var p in c.Progress) if(string.Equals(p.Key,person,StringComparison.OrdinalIgnoreCase))return p.Value??""; return c.Working!=null&&c.Working.Any(x=>string.Equals(x,person,StringComparison.OrdinalIgnoreCase))?"doing":""; }
  public static List<KeyValuePair<string,string>> Started(Card c){ return Assignments.Names(c).Select(n=>new KeyValuePair<string,string>(n,RoleFor(c,n))).Where(p=>p.Value!=""&&p.Value!="todo").ToList(); }
  public static void Normalize(Board b,Card c){ var values=new Dictionary<string,string>(); foreach(var n in Assignments.Names(c)){ var r=RoleFor(c,n); if(r!=""&&r!="todo"&&Order.Contains(r))values[n]=r; } c.Progress=values; c.Working=new List<string>(); }
  public static void SyncProgress(Board b,Card c){ var role=Workflow.RoleOf(b,c.ListId); if(role=="custom"){Normalize(b,c);return;} var values=new Dictionary<string,string>(); if(role!="todo")foreach(var n in Assignments.Names(c))values[n]=role; c.Progress=values; c.Working=new List<string>(); }
  public static void Recompute(Board b,Card c){ var names=Assignments.Names(c); var roles=names.Select(n=>RoleFor(c,n)).ToList(); var active=roles.Where(r=>r!=""&&r!="todo"&&r!="done").ToList(); string target; if(active.Count>0)target=active.OrderBy(r=>Array.IndexOf(Order,r)).First(); else if(roles.Count>0&&roles.All(r=>r=="done"))target="done"; else target="todo"; if(Workflow.RoleOf(b,c.ListId)==target)return; if(!b.Lists.Any(x=>x.Kind==target)&&b.RemovedRoles!=null&&b.RemovedRoles.Contains(target))return; Workflow.Place(b,c,Workflow.LaneFor(b,target).Id,null); }
  public static void SetProgress(Board b,Card c,string person,string role){ if(!Order.Contains(role))throw new Exception("Status düzgün deyil."); if(!Assignments.Has(c,person))throw new Exception("Statusu yalnız məsul şəxs seçə bilər."); Normalize(b,c); var name=Assignments.Names(c).First(n=>string.Equals(n,person,StringComparison.OrdinalIgnoreCase)); if(role=="todo")c.Progress.Remove(name);else c.Progress[name]=role; Recompute(b,c); }

  /// <summary>
  /// Returns an activity description and throws with a user-facing message on invalid input.
  /// </summary>
  public static string Apply(Workspace w,Board b,Card c,Request r,string actor){
   if(c.Messages==null)c.Messages=new List<ChatMessage>(); if(c.Files==null)c.Files=new List<SharedFile>();
   // The version check rejects stale edits. A due date is required in strict yyyy-MM-dd format
   // only when the note has a recipient.
   if(r.Op=="editNote"){ var note=c.Comments.FirstOrDefault(x=>x.Id==r.Extra); if(note==null)throw new Exception("Şərh tapılmadı."); if(!string.Equals(note.Author,actor,StringComparison.OrdinalIgnoreCase))throw new Exception("Şərhi yalnız onu yazan əməkdaş dəyişə bilər."); if(note.Version!=r.Revision)throw new Exception("Şərh yenilənib. Yenidən açın."); string text=Clean(r.Text,5000); if(text.Length==0)throw new Exception("Şərh boş ola bilməz."); if(!string.IsNullOrEmpty(note.Recipient)){ DateTime ignored; if(!DateTime.TryParseExact(r.Due,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out ignored))throw new Exception("Tarix düzgün deyil."); note.Due=r.Due;} note.Text=text; note.EditedAt=DateTime.Now.ToString("yyyy-MM-dd HH:mm"); note.Version++; return "öz şərhini redaktə etdi: "+c.Title;}
   // The id must be 32 hex digits, the name a bare file name of at most 200 characters, and the
   // size at most 21474836480 bytes (20 × 1024³). The ticket and hash must each be 64 hex digits.
   // Owner and time are set here, and a chat message links to the file through FileId.
   if(r.Op=="shareFile"){ var f=Json.Copy(r.File); if(f==null||string.IsNullOrEmpty(f.Id)||f.Id.Length!=32||!f.Id.All(Uri.IsHexDigit)||string.IsNullOrWhiteSpace(f.Name)||f.Name!=Path.GetFileName(f.Name)||f.Name.IndexOfAny(Path.GetInvalidFileNameChars())>=0||f.Size<0||f.Size>21474836480L||f.Name.Length>200||f.Ticket==null||f.Ticket.Length!=64||!f.Ticket.All(Uri.IsHexDigit)||f.Sha256==null||f.Sha256.Length!=64||!f.Sha256.All(Uri.IsHexDigit))throw new Exception("Fayl məlumatı düzgün deyil."); if(c.Files.Any(x=>x.Id==f.Id))throw new Exception("Bu fayl artıq paylaşılıb."); f.Owner=actor; f.At=DateTime.Now.ToString("yyyy-MM-dd HH:mm"); c.Files.Add(f); c.Messages.Add(new ChatMessage{Author=actor,Text="Fayl paylaşdı",FileId=f.Id,At=f.At}); return "fayl paylaşdı: "+f.Name;}
   // Chat messages pointing to the file are removed with it.
   if(r.Op=="removeFile"){ var gone=c.Files.FirstOrDefault(x=>x.Id==r.Extra); if(gone==null)throw new Exception("Fayl tapılmadı."); if(!string.Equals(gone.Owner,actor,StringComparison.OrdinalIgnoreCase))throw new Exception("Faylı yalnız paylaşan əməkdaş siyahıdan silə bilər."); c.Files.Remove(gone); c.Messages.RemoveAll(x=>x.FileId==gone.Id); return "faylı siyahıdan sildi: "+gone.Name;}
   string messageText=Clean(r.Text,5000); if(messageText.Length==0)throw new Exception("Mesaj boş ola bilməz.");
   // Duplicates are removed case-insensitively, but membership is checked with Contains on the
   // Members list.
   var mentions=(r.Mentions??new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); if(mentions.Count>100||mentions.Any(x=>!w.Members.Contains(x)))throw new Exception("İşarələnmiş əməkdaş tapılmadı.");
   ChatMessage message;
   if(r.Op=="editChat"){ message=c.Messages.FirstOrDefault(x=>x.Id==r.Extra); if(message==null)throw new Exception("Mesaj tapılmadı."); if(!string.Equals(message.Author,actor,StringComparison.OrdinalIgnoreCase))throw new Exception("Mesajı yalnız müəllifi dəyişə bilər."); if(message.Version!=r.Revision)throw new Exception("Mesaj dəyişib. Yenidən açın."); message.EditedAt=DateTime.Now.ToString("yyyy-MM-dd HH:mm"); message.Version++; }
   else {message=new ChatMessage{Author=actor,At=DateTime.Now.ToString("yyyy-MM-dd HH:mm")};c.Messages.Add(message);}
   // Only mentions missing from the message's previous list are notified, so an edit does not
   // notify anyone twice. Each notice carries the revision after the current one.
   var old=message.Mentions??new List<string>(); foreach(var person in mentions.Except(old).Where(x=>x!=actor)){ if(w.Notifications==null)w.Notifications=new List<AssignmentNotice>(); w.Notifications.Add(new AssignmentNotice{Actor=actor,Recipient=person,BoardId=b.Id,CardId=c.Id,Revision=w.Revision+1,At=DateTime.Now.ToString("yyyy-MM-dd HH:mm"),Title="@ işarələmə · "+c.Title}); }
   // Keeps the newest 2000 notices by trimming from the front.
   if(w.Notifications!=null&&w.Notifications.Count>2000)w.Notifications.RemoveRange(0,w.Notifications.Count-2000);
   // Mentions are replaced only here, after the comparison above has used the old list.
   message.Text=messageText;message.Mentions=mentions;return r.Op=="editChat"?"öz çat mesajını redaktə etdi":"çat mesajı yazdı: "+c.Title;
  }
 }
 public class FileChunkRequest {public string Id{get;set;} public string Ticket{get;set;} public long Offset{get;set;}}
 public class FileChunkReply {public bool Ok{get;set;} public string Error{get;set;} public string Data{get;set;}}
 public class LocalSharedFile {public SharedFile File{get;set;} public string Path{get;set;}}
}
