/*
 * Keeps each member's hashed device credential in a JSON file and checks every incoming request
 * against it. The constructor loads the list once; Host, Verify and Reset then change it under one
 * lock, and each of them writes the list back through Save. A member's first join stores the hash,
 * later requests must present the same credential, and a host entry has no hash and is refused
 * from the network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace TaskFlow {
public class MemberCredential {
public string Member { get; set; }
public string Hash { get; set; }
public bool Host { get; set; }
}
public sealed class MemberAccess {
readonly object gate = new object();
readonly string file;
readonly List<MemberCredential> members;
/// <summary>
/// A missing file starts an empty list; the file is read only here, so later changes to it on disk
/// are not seen by this instance.
/// </summary>
public MemberAccess(string path) { file = path; members = File.Exists(file) ? Json.Read<List<MemberCredential>>(File.ReadAllText(file)) : new List<MemberCredential>(); }
/// <summary>
/// SHA-256 of the UTF-8 text, as Base64; only this value goes into the file.
/// </summary>
static string Hash(string value) { using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value))); }
/// <summary>
/// Names match case-insensitively; marking a name as host clears its hash, so Verify then refuses
/// it from the network.
/// </summary>
public void Host(string member) { lock (gate) { var item = members.FirstOrDefault(x => string.Equals(x.Member, member, StringComparison.OrdinalIgnoreCase)); if (item != null && item.Host) return; if (item == null) { item = new MemberCredential { Member = member }; members.Add(item); } item.Host = true; item.Hash = null; Save(); } }
public void Verify(Request r) {
// Every command carries a private device credential: the first join
// registers it; every later command must keep using that same local
// credential. Only a hash of the credential is kept.
lock (gate) {
 r.Actor = (r.Actor ?? "").Trim();
 if (r.Actor.Length > 80) throw new Exception("Əməkdaş kimliyi düzgün deyil.");
 if (r.Protocol < 8) throw new Exception("Bu kompüterdə hum bal 1.50 versiyasını açın.");
 if (string.IsNullOrWhiteSpace(r.Actor) || r.Credential == null || r.Credential.Length < 40 || r.Credential.Length > 200) throw new Exception("Əməkdaşın cihaz icazəsi yoxdur. Tətbiqi yeniləyin.");
 var stored = members.FirstOrDefault(x => string.Equals(x.Member, r.Actor, StringComparison.OrdinalIgnoreCase));
 if (stored == null) { if (r.Op != "join") throw new Exception("Əvvəlcə komandaya qoşulun."); members.Add(new MemberCredential { Member = r.Actor, Hash = Hash(r.Credential) }); Save(); return; }
 if (stored.Host) throw new Exception("Serverin kimliyi ilə şəbəkədən daxil olmaq olmaz.");
 if (stored.Hash != Hash(r.Credential)) throw new Exception("Bu əməkdaş artıq başqa cihazda qeydiyyatdadır. Serverdən cihaz icazəsini yeniləməyi istəyin.");
}
}
/// <summary>
/// Removes every match, so the member's next join registers a new credential.
/// </summary>
public void Reset(string member) { lock (gate) { var stored = members.FirstOrDefault(x => string.Equals(x.Member, member, StringComparison.OrdinalIgnoreCase)); if (stored != null && stored.Host) throw new Exception("Serverin cihaz icazəsi silinə bilməz."); members.RemoveAll(x => string.Equals(x.Member, member, StringComparison.OrdinalIgnoreCase)); Save(); } }
/// <summary>
/// Writing to a .tmp file and swapping it in with File.Replace leaves the previous file whole if
/// the write fails.
/// </summary>
void Save() { Directory.CreateDirectory(Path.GetDirectoryName(file)); string temp = file + ".tmp"; File.WriteAllText(temp, Json.Write(members)); if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file); }
}
}
