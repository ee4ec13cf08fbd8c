/*
 * A modal form that collects an alternative address, a display name and a group for a saved
 * computer, then passes address and name to the caller's save function. The SavedPc that save
 * returns becomes Computer, and the chosen group's Id becomes GroupId. The dialog closes with OK
 * only when save returns without throwing. If save throws, its message appears in the red label
 * and the dialog stays open for another try.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace RemotePC;

sealed class AlternativeAddressDialog:Form
{
  internal SavedPc Computer{get;private set;}
  internal string GroupId{get;private set;}=""
  ;
  internal AlternativeAddressDialog(SavedPc original,System.Collections.Generic.IReadOnlyList<PcGroup> groups,string selectedGroup,Func<string,string,SavedPc> save){
    Icon=AppBranding.Icon;
    Text=L.T("Adaugă adresă alternativă");
    ClientSize=new Size(520,340);
    FormBorderStyle=FormBorderStyle.FixedDialog;
    MaximizeBox=false;
    MinimizeBox=false;
    StartPosition=FormStartPosition.CenterParent;
    var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(16),ColumnCount=1,RowCount=9};
    void AddCaption(string text)=>layout.Controls.Add(new Label{Text=text,AutoSize=true,Margin=new Padding(0,4,0,4)});
    layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
    AddCaption(L.T("IP-ul / numele gazdei, local sau NetBird:"));
    var address=new TextBox{Name="AlternativeAddress",Dock=DockStyle.Fill,MaxLength=255,PlaceholderText=L.T("")};
    layout.Controls.Add(address);
    AddCaption(L.T("Nume în lista ta:"));
    var name=new TextBox{Name="AlternativeName",Text=original.Name,Dock=DockStyle.Fill,MaxLength=80};
    layout.Controls.Add(name);
    AddCaption("Grup:");
    var group=new ComboBox{Name="AlternativeGroup",Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList,DisplayMember="Name"};
    // A first entry with an empty Id stands for no group, so GroupId stays empty when the user
    // picks it.
    group.Items.Add(new PcGroup("",L.T("Fără grup"),false));
    foreach(var g in groups)
      group.Items.Add(g);
    // If selectedGroup matches no group, the no-group entry is selected.
    group.SelectedItem=group.Items.Cast<PcGroup>().FirstOrDefault(g=>g.Id==selectedGroup)??group.Items[0];
    layout.Controls.Add(group);
    AddCaption(L.T("Se păstrează autorizarea și se verifică aceeași gazdă.\nNu este necesar un cod nou de înrolare."));
    var error=new Label{Name="AlternativeError",AutoSize=true,ForeColor=Color.Firebrick,MaximumSize=new Size(480,0)};
    layout.Controls.Add(error);
    var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,FlowDirection=FlowDirection.RightToLeft};
    var cancel=new GlassButton{Text=L.T("Anulează"),AutoSize=true,Padding=new Padding(8),DialogResult=DialogResult.Cancel};
    // This button sets no DialogResult of its own, so the dialog closes only once the handler
    // below succeeds.
    var accept=new GlassButton{Name="SaveAlternative",Text=L.T("Adaugă în listă"),AutoSize=true,Padding=new Padding(8)};
    accept.Click+=(_,__)=>{
      try{
        Computer=save(address.Text,name.Text);
        // Read only after save succeeds, so a failed save leaves GroupId unchanged.
        GroupId=((PcGroup)group.SelectedItem).Id;
        DialogResult=DialogResult.OK;
      }catch(Exception ex){
        error.Text=ex.Message;
      }
    };
    buttons.Controls.Add(cancel);
    buttons.Controls.Add(accept);
    layout.Controls.Add(buttons);
    Controls.Add(layout);
    AcceptButton=accept;
    CancelButton=cancel;
    AutoScaleDimensions=new SizeF(96f,96f);
    AutoScaleMode=AutoScaleMode.Dpi;
    Shown+=(_,__)=>address.Focus();
  }
}
