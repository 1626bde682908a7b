/*
 * Formats notes for display and decides whether a note is addressed to an employee.
 */
using System; using System.Drawing; using System.Globalization; using System.Runtime.InteropServices; using System.Windows.Forms; using System.Collections.Generic;
namespace TaskFlow {
 public static class NoteDisplay {
  public static bool IsEmployee(Note note){ return !string.IsNullOrEmpty(note.Recipient)||(!string.IsNullOrEmpty(note.Text)&&note.Text.StartsWith("@")&&note.Text.IndexOf(':')>1); }
  /// <summary>
  /// A due date of "2026-10-21" becomes the prefix "21.10.2026 · ". A null or malformed date adds
  /// no prefix.
  /// </summary>
  public static string Summary(Note note){ DateTime date; return (DateTime.TryParseExact(note.Due??"","yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out date)?date.ToString("dd.MM.yyyy")+" · ":"")+note.Text; }
  public static string Text(Note note){ return (string.IsNullOrEmpty(note.Recipient)?"":note.Recipient+" · ")+Summary(note)+(string.IsNullOrEmpty(note.Author)?"":"\r\n"+note.Author+" · "+note.At); }
 }
}
