/*
 * Shows a dialog that lists only the archived boards, each with its card count, and lets the user
 * pick exactly one to restore. Each row's Tag holds the board Id. The restore action reads that Id
 * back into SelectedBoardId and closes the dialog with OK, so callers should read SelectedBoardId
 * only after an OK result. Closing any other way leaves it null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TaskFlow {
public class ArchivedBoardsForm:Form{
    public string SelectedBoardId{get;private set;}
    public readonly ListView BoardList;
    public readonly Button RestoreButton;
    public ArchivedBoardsForm(IEnumerable<Board> boards){
        Text="Silinmiş lövhələr";ClientSize=new Size(560,432);MinimumSize=new Size(490,390);
        StartPosition=FormStartPosition.CenterParent;BackColor=Color.White;Font=Theme.Font(10);Icon=Art.AppIcon;
        MinimizeBox=false;MaximizeBox=false;
        Controls.Add(Theme.Label("Lövhəni bərpa et",24,20,500,32,16,FontStyle.Bold));
        var help=Theme.Label("Qaytarmaq istədiyiniz lövhəni seçin. Tapşırıqları da bərpa olunacaq.",24,61,512,42,9);
        help.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;help.ForeColor=Theme.Muted;Controls.Add(help);
        BoardList=new ReadableListView{Location=new Point(24,111),Size=new Size(512,229),View=View.Details,FullRowSelect=true,
            HideSelection=false,MultiSelect=false,BorderStyle=BorderStyle.FixedSingle,BackColor=Theme.Bg,ForeColor=Theme.Ink,
            Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right,AccessibleName="Bərpa ediləcək lövhələr"};
        BoardList.Columns.Add("Lövhə",398);BoardList.Columns.Add("Tapşırıq",90);
        // Boards whose Archived flag is false are skipped, so an empty or fully active collection
        // gives an empty list and a restore button that never enables.
        foreach(var board in boards.Where(x=>x.Archived)){
            // The Id goes in Tag so the restore action can recover the board from the selected row
            // without matching on the displayed title.
            var row=new ListViewItem(new[]{board.Title,board.Cards.Count.ToString()}){Tag=board.Id};
            BoardList.Items.Add(row);
        }
        Controls.Add(BoardList);
        RestoreButton=Theme.Btn("Bərpa et",()=>{
            // This guard keeps SelectedBoardId unset and the dialog open unless exactly one row is
            // selected, even if the click arrives through AcceptButton.
            if(BoardList.SelectedItems.Count!=1)return;
            SelectedBoardId=(string)BoardList.SelectedItems[0].Tag;DialogResult=DialogResult.OK;Close();
        },true);
        RestoreButton.SetBounds(366,365,170,42);RestoreButton.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;
        RestoreButton.Enabled=false;Controls.Add(RestoreButton);
        BoardList.SelectedIndexChanged+=(s,e)=>RestoreButton.Enabled=BoardList.SelectedItems.Count==1;
        // Keeps the title column filling the space left beside the 90-pixel count column. For
        // example, a client width of 514 gives 400, and a narrow list never drops below 160.
        BoardList.Resize+=(s,e)=>BoardList.Columns[0].Width=Math.Max(160,BoardList.ClientSize.Width-114);
        var cancel=Theme.Btn("Bağla",()=>{DialogResult=DialogResult.Cancel;Close();});
        cancel.SetBounds(24,365,120,42);cancel.Anchor=AnchorStyles.Bottom|AnchorStyles.Left;Controls.Add(cancel);
        CancelButton=cancel;AcceptButton=RestoreButton;
    }
}}
