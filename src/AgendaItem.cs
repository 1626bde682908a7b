/*
 * Plain record holding one agenda row's person, task, work, board, status and identifiers.
 */
using System; using System.IO; using System.Net; using System.Collections.Generic; using System.Linq; using System.Windows.Forms; using System.Drawing;
namespace TaskFlow {
 public class AgendaItem { public string Person,Task,Work,Board,Status,CardId,BoardId; }
}
