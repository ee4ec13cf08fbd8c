/*
 * Helpers for a list box of authorized viewers. Refresh mirrors the snapshot's viewers and keeps
 * the selection by Id. Confirm asks before removal and returns the viewer only on Yes.
 */
using System;
using System.Linq;
using System.Windows.Forms;
namespace RemotePC;

static class AuthorizedViewerList
{
    internal static void Refresh(ListBox list,LocalSnapshot snapshot){
        AuthorizedViewer[] viewers=snapshot.Viewers??Array.Empty<AuthorizedViewer>();
        // Skips rebuilding when the items already match, so the list does not flicker.
        if(list.Items.Cast<object>().SequenceEqual(viewers))
            return;
        string? selected=(list.SelectedItem as AuthorizedViewer)?.Id;
        list.BeginUpdate();
        try{
            list.Items.Clear();
            list.Items.AddRange(viewers);
            // Gives -1, clearing the selection, when the viewer selected before is gone.
            list.SelectedIndex=Array.FindIndex(viewers,item=>item.Id==selected);
        }finally{
            list.EndUpdate();
        }
    }

    internal static AuthorizedViewer? Confirm(IWin32Window owner,ListBox list){
        if(list.SelectedItem is not AuthorizedViewer viewer){
            MessageBox.Show(owner,L.T("Selectează un Viewer din listă."),"ValnoZa");
            return null;
        }
        // No is the default button.
        return MessageBox.Show(owner,L.T("Elimini accesul acestui Viewer? Celelalte Viewere își păstrează accesul. Pentru reconectare va fi necesară o nouă înrolare.")+"\n\n"+viewer,L.T("Elimină Viewerul selectat…"),MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)==DialogResult.Yes?viewer:null;
    }
}
