/*
 * Shows a modal dialog that asks for the portable backup's password. When creating, it adds a
 * confirmation box and a taller layout. The Continue button closes the dialog with OK only after
 * `PortableBackup.ValidatePassword` accepts the text and, when creating, both boxes match.
 * Otherwise it shows the error message and stays open. Callers should read `Password` after OK and
 * before disposal, because `Dispose` empties the boxes.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RemotePC;

/// <summary>Dialog modal pentru parola backupului portabil.</summary>
internal sealed class BackupPasswordDialog : Form
{
    private readonly TextBox password, confirm;
    internal string Password => password.Text;
    internal BackupPasswordDialog(bool creating)
    {
        password = new() { Name = "BackupPassword", UseSystemPasswordChar = true, MaxLength = 256, Dock = DockStyle.Top };
        // The confirmation box is built even when opening a backup, but it is only placed on the
        // form when creating.
        confirm = new() { Name = "ConfirmBackupPassword", UseSystemPasswordChar = true, MaxLength = 256, Dock = DockStyle.Top };
        Icon = AppBranding.Icon; Text = creating ? L.T("Parola backupului") : L.T("Deschide backupul");
        ClientSize = new(480, creating ? 285 : 230); MinimumSize = Size; FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent; Padding = new(18);
        TableLayoutPanel rows = new(){ Dock=DockStyle.Fill, ColumnCount=1, RowCount=0, AutoSize=true };
        // Each call adds an auto-sized row and bumps RowCount, so controls stack top to bottom in
        // call order.
        void Row(Control c) { rows.RowStyles.Add(new RowStyle(SizeType.AutoSize)); rows.Controls.Add(c, 0, rows.RowCount++); }
        Row(new Label { AutoSize = true, MaximumSize = new(430, 0), Text = creating ? L.T("Alege o parolă de cel puțin 12 caractere. Păstrează fișierul și parola într-un loc sigur: fără parolă, backupul nu poate fi restaurat.") : L.T("Introdu parola aleasă la crearea backupului. Nu este parola Windows.") });
        Row(new Label { AutoSize = true, Text = L.T("Parolă"), Margin = new(0, 14, 0, 4) });
        Row(password);
        if (creating) { Row(new Label { AutoSize = true, Text = L.T("Repetă parola"), Margin = new(0, 12, 0, 4) }); Row(confirm); }
        // With right-to-left flow, `cancel` is added first and lands at the far right, with `ok`
        // to its left.
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new(0, 14, 0, 0) };
        Button cancel = new() { Text = L.T("Anulează"), AutoSize = true, DialogResult = DialogResult.Cancel };
        Button ok = new() { Text = L.T("Continuă"), AutoSize = true };
        // `ok` has no preset DialogResult, so both a click and Enter (via AcceptButton) close the
        // form only when this handler succeeds.
        ok.Click += (_, _) => { try { PortableBackup.ValidatePassword(password.Text);
                    if (creating && password.Text != confirm.Text) throw new ArgumentException(L.T("Parolele nu coincid."));
                    DialogResult = DialogResult.OK; } catch (Exception ex) { MessageBox.Show(this, ex.Message, L.T("Parola backupului")); } };
        buttons.Controls.Add(cancel); buttons.Controls.Add(ok); Row(buttons);
        Controls.Add(rows); AcceptButton = ok; CancelButton = cancel; Shown += (_, _) => password.Focus();
        AutoScaleDimensions = new(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi;
    }
    /// <summary>
    /// The typed passwords are cleared before the base class disposes the controls.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { password.Clear(); confirm.Clear(); } base.Dispose(disposing); }
}
