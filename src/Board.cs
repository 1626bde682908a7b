/*
 * Defines the data model of a shared task workspace, together with the Request and Reply envelopes
 * and a small JSON helper. A workspace holds boards, boards hold lanes and cards, and cards hold
 * checklists, notes, messages and files; the workspace also keeps assignment notices. Every type
 * is a plain class with public get/set properties, so the JavaScriptSerializer configured in Json
 * can write and read whole object graphs. Constructors give each new object a 32-hex-digit GUID Id
 * and empty lists, so callers can add to collections without null checks. Json.Copy makes an
 * independent copy by serializing the object and reading it back.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace TaskFlow {
public class Todo { public string Text {get;set;} public bool Done {get;set;} }
/// <summary>
/// A new Note starts at Version 1 with a fresh Id. Its string properties stay null until they are
/// set.
/// </summary>
public class Note { public string Id{get;set;} public int Version{get;set;} public string EditedAt{get;set;} public Note(){Id=Guid.NewGuid().ToString("N");Version=1;} public string Recipient{get;set;} public string Due{get;set;} public string Author{get;set;} public string Text{get;set;} public string At{get;set;} }
public class Card {
    public List<ChatMessage> Messages {get;set;}
    public List<SharedFile> Files {get;set;}
    public List<string> Working {get;set;}
    public Dictionary<string,string> Progress {get;set;}
    public string TeamComment {get;set;}
    public string TeamCommentAuthor {get;set;}
    public string TeamCommentAt {get;set;}
    public string Id{get;set;}
    public string ListId{get;set;}
    public string Title{get;set;}
    public string Description{get;set;}
    public List<string> Assignees {get;set;}
    public int Order{get;set;}
    public string Assignee{get;set;}
    public string Due{get;set;}
    public string Priority{get;set;}
    public bool Complete{get;set;}
    public int Version{get;set;}
    public List<Todo> Checklist{get;set;}
    public List<Note> Comments{get;set;}
    /// <summary>
    /// Title, Description, Assignee and Due default to empty strings and Priority defaults to
    /// "Normal". Every list and the Progress dictionary start empty, so a card saved before any
    /// edit still carries each collection.
    /// </summary>
    public Card(){Messages=new List<ChatMessage>();Files=new List<SharedFile>();Working=new List<string>();Progress=new Dictionary<string,string>();Assignees=new List<string>();Id=Guid.NewGuid().ToString("N");Title="";Description="";Assignee="";Due="";Priority="Normal";Checklist=new List<Todo>();Comments=new List<Note>();}
}
public class Lane{public string Kind {get;set;}public string Id{get;set;}public string Title{get;set;}public Lane(){Id=Guid.NewGuid().ToString("N");}}
public class Board {
    public bool Archived {get;set;}
    public List<string> RemovedRoles{get;set;}
    public int LayoutVersion{get;set;}
    public string Id{get;set;}
    public string Title{get;set;}
    public List<Lane> Lists{get;set;}
    public List<Card> Cards{get;set;}
    /// <summary>
    /// Id is the only scalar that gets a value here. Title stays null and LayoutVersion stays 0
    /// unless the caller or the JSON sets them.
    /// </summary>
    public Board(){RemovedRoles=new List<string>();Id=Guid.NewGuid().ToString("N");Lists=new List<Lane>();Cards=new List<Card>();}
}
public class AssignmentNotice {
    public string Id {get;set;} public int Revision {get;set;} public string Recipient {get;set;} public string Actor {get;set;} public string BoardId {get;set;} public string CardId {get;set;} public string Title {get;set;} public string At {get;set;}
    public AssignmentNotice(){Id=Guid.NewGuid().ToString("N");}
}
public class Workspace {
    public List<PeerPresence> Peers {get;set;}
    public List<MemberProfile> Profiles {get;set;}
    public int SchemaVersion{get;set;}
    public string Id{get;set;}
    public List<AssignmentNotice> Notifications {get;set;}
    public int Revision {get;set;}
    public List<string> Members{get;set;}
    public List<Board> Boards{get;set;}
    public List<string> Activity{get;set;}
    public Workspace(){Peers=new List<PeerPresence>();Profiles=new List<MemberProfile>();Id=Guid.NewGuid().ToString("N");Notifications=new List<AssignmentNotice>();Members=new List<string>();Boards=new List<Board>();Activity=new List<string>();}
    /// <summary>
    /// Builds a starting workspace with schema version 8 and one board made by Workflow.NewBoard
    /// with the given title. Members, notices and the other lists begin empty.
    /// </summary>
    public static Workspace Fresh() { Workspace w=new Workspace{SchemaVersion=8};w.Boards.Add(Workflow.NewBoard("Komanda lövhəsi"));return w; }
}
public class Request {
    public int Protocol{get;set;} public string Id{get;set;} public long Time{get;set;} public string Credential{get;set;} public int PeerPort{get;set;} public string Op{get;set;} public string Actor{get;set;}
    /// <summary>
    /// RemoteHost is marked [ScriptIgnore], so it is never written to or read from JSON, and
    /// Json.Copy drops it. It holds a value only on the object it was set on.
    /// </summary>
    [ScriptIgnore] public string RemoteHost{get;set;} public string Bio {get;set;} public string BoardId{get;set;} public string Target{get;set;} public string Text{get;set;} public string Extra{get;set;} public int Revision{get;set;} public string Due {get;set;} public List<string> Mentions {get;set;} public Card Card{get;set;} public SharedFile File {get;set;} public string Before {get;set;} public List<string> PendingComments {get;set;} public List<Note> PendingNotes {get;set;}
    /// <summary>
    /// Each request stamps protocol 8, a fresh Id and the current UTC time in Unix seconds.
    /// Revision defaults to -1 rather than 0.
    /// </summary>
    public Request(){Protocol=8;Id=Guid.NewGuid().ToString("N");Time=DateTimeOffset.UtcNow.ToUnixTimeSeconds();Revision=-1;}
}
public class Reply { public int Protocol{get;set;}public bool Ok{get;set;}public string Error{get;set;}public Workspace State{get;set;} }
public static class Json {
    /// <summary>
    /// The MaxJsonLength of 16777216 (16 × 1024 × 1024) characters applies to both Write and Read.
    /// A larger payload makes the serializer throw.
    /// </summary>
    public static string Write(object v){return new JavaScriptSerializer{MaxJsonLength=16777216}.Serialize(v);}
    public static T Read<T>(string s){return new JavaScriptSerializer{MaxJsonLength=16777216}.Deserialize<T>(s);}
    /// <summary>
    /// The round trip through JSON means the copy shares no references with the original. Only what
    /// the serializer writes and reads survives, and the same length limit applies.
    /// </summary>
    public static T Copy<T>(T v){return Read<T>(Write(v));}
}
}
