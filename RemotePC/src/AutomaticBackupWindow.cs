/*
 * A modal dialog for editing automatic backup settings. The constructor fills its controls from an
 * AutomaticBackupSettings snapshot and stacks them in a single-column table. Save checks the input
 * only when backup is enabled, then sets DialogResult to OK. After the dialog closes, the caller
 * reads BackupEnabled, Folder, KeepCopies and Password. Dispose empties both password boxes.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RemotePC;

internal sealed class AutomaticBackupWindow : Form
{
    private readonly CheckBox enabled = new()
    {
        Name = "EnableAutomaticBackup",
        Text = L.T("Creează automat backup când se schimbă lista sau setările"),
        AutoSize = true
    };
    private readonly TextBox folder = new() { Name = "AutomaticBackupFolder", Dock = DockStyle.Fill };
    /// <summary>
    /// The allowed range is 5 to 100. The constructor assigns settings.KeepCopies directly, so a
    /// stored value outside this range makes NumericUpDown throw ArgumentOutOfRangeException.
    /// </summary>
    private readonly NumericUpDown keep = new()
    {
        Name = "AutomaticBackupCopies",
        Minimum = 5,
        Maximum = 100,
        Value = 30,
        Width = 100
    };
    private readonly TextBox password = new()
    {
        Name = "AutomaticBackupPassword",
        UseSystemPasswordChar = true,
        MaxLength = 256,
        Dock = DockStyle.Fill
    };
    private readonly TextBox confirm = new()
    {
        Name = "ConfirmAutomaticBackupPassword",
        UseSystemPasswordChar = true,
        MaxLength = 256,
        Dock = DockStyle.Fill
    };
    internal bool BackupEnabled { get { return enabled.Checked; } }
    internal string Folder { get { return folder.Text; } }
    internal int KeepCopies { get { return (int)keep.Value; } }
    /// <summary>
    /// An empty box yields null, never an empty string, so the caller can tell "keep the current
    /// password" apart from a new one.
    /// </summary>
    internal string? Password { get { return password.TextLength == 0 ? null : password.Text; } }

    internal AutomaticBackupWindow(AutomaticBackupSettings settings, string status)
    {
        Icon = AppBranding.Icon;
        Text = L.T("Backup automat Viewer"); ClientSize = new Size(650, 550);
        MinimumSize = new Size(640, 590); StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; enabled.Checked = settings.Enabled; folder.Text = settings.Folder;
        keep.Value = settings.KeepCopies;
        var rows = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true,
            ColumnCount = 1, Padding = new Padding(18) };
        rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Item(enabled);
        Item(Line(L.T("Folder pentru copii (de preferat pe alt disc sau în rețea)")));
        var folderRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2,
            AutoSize = true, Margin = new Padding(0) };
        folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        folderRow.ColumnStyles.Add(new ColumnStyle());
        var browse = new GlassButton { Name = "BrowseAutomaticBackup", Text = L.T("Alege…"), AutoSize = true };
        // The folder box changes only when the picker returns OK; cancelling leaves the typed text
        // as it was.
        browse.Click += delegate
        {
            using var picker = new FolderBrowserDialog
            {
                Description = L.T("Alege folderul pentru backupurile Viewerului"),
                UseDescriptionForTitle = true
            };
            if (picker.ShowDialog(this) == DialogResult.OK)
            {
                folder.Text = picker.SelectedPath;
            }
        };
        folderRow.Controls.Add(folder, 0, 0);
        folderRow.Controls.Add(browse, 1, 0);
        Item(folderRow);
        Item(Line(L.T("Păstrează ultimele copii (5–100)")));
        Item(keep);
        // With a password already stored, both boxes may be left empty; without one, a new
        // password is required.
        Item(Line(settings.HasPassword
            ? L.T("Parolă nouă (lasă ambele câmpuri goale ca să păstrezi parola actuală)")
            : L.T("Parola backupurilor — minimum 12 caractere")));
        Item(password);
        Item(Line(L.T("Repetă parola")));
        Item(confirm);
        Item(Line(L.T("Parola este reținută protejat în acest cont Windows. Păstreaz-o separat: o vei introduce la restaurare. Copiile vechi păstrează parola cu care au fost create.")));
        Item(Line(L.T("Se folosește un subfolder propriu acestui Viewer. Copiile automate mai vechi decât limita aleasă se elimină după salvarea unei copii verificate. Backupurile manuale sunt păstrate.")));
        Item(Line(L.T("Dacă folderul nu este disponibil, ultima modificare rămâne criptată local și se reîncearcă atunci când Viewerul este deschis. Restaurare: Liste și backup → Restaurează backup Viewer.")));
        Item(new Label { Name = "AutomaticBackupStatus", Text = status, AutoSize = true,
            MaximumSize = new Size(580, 0), Margin = new Padding(0, 10, 0, 0) });
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12) };
        var cancel = new GlassButton
        {
            Text = L.T("Anulează"),
            AutoSize = true,
            Padding = new Padding(8),
            DialogResult = DialogResult.Cancel
        };
        var save = new GlassButton { Name = "SaveAutomaticBackup", Text = L.T("Salvează"), AutoSize = true, Padding = new Padding(8) };
        save.Click += delegate
        {
            try
            {
                if (enabled.Checked)
                {
                    // Trim applies only to this check; Folder still returns the untrimmed text.
                    // For example, "D:\Backups" passes, while "Backups" or an empty box throws and
                    // keeps the dialog open.
                    if (!Path.IsPathFullyQualified(folder.Text.Trim()))
                    {
                        throw new ArgumentException(L.T("Alege folderul pentru backup."));
                    }
                    // A password is validated when none is stored yet or when either box holds
                    // text. For example, with a stored password and only the confirm box filled,
                    // ValidatePassword runs on the empty password text.
                    if (!settings.HasPassword || password.TextLength > 0 || confirm.TextLength > 0)
                    {
                        PortableBackup.ValidatePassword(password.Text);
                        if (password.Text != confirm.Text)
                        {
                            throw new ArgumentException(L.T("Parolele nu coincid."));
                        }
                    }
                }
                // Reached only when every check passes, or at once when backup is disabled, since
                // disabled settings skip all validation. Setting DialogResult closes the modal
                // dialog.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // Any failed check shows its message here, and the dialog stays open with its
                // input intact.
                MessageBox.Show(this, ex.Message, L.T("Configurare backup"));
            }
        };
        // With right-to-left flow, the first control added sits rightmost, so Cancel appears to
        // the right of Save.
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(save);
        Controls.Add(rows);
        Controls.Add(buttons);
        // Enter runs the same Save handler, validation included; Escape closes with Cancel.
        AcceptButton = save;
        CancelButton = cancel;
        // Sizes in this constructor are given at 96 DPI, and Dpi scaling adjusts them to the
        // actual screen.
        AutoScaleDimensions = new SizeF(96, 96);
        AutoScaleMode = AutoScaleMode.Dpi;

        // Appends an auto-sized row and places the control in it by post-incrementing RowCount, so
        // the order of calls sets the vertical order.
        void Item(Control item)
        {
            rows.RowStyles.Add(new RowStyle());
            rows.Controls.Add(item, 0, rows.RowCount++);
        }
    }

    /// <summary>
    /// A MaximumSize height of 0 leaves height unlimited, so long text wraps at 580 pixels and the
    /// label grows downward.
    /// </summary>
    internal static Label Line(string text)
    {
        return new Label { AutoSize = true, MaximumSize = new Size(580, 0), Text = text,
            Margin = new Padding(0, 8, 0, 4) };
    }

    protected override void Dispose(bool disposing)
    {
        // Clears the typed passwords only on explicit disposal, before the base class disposes the
        // controls.
        if (disposing)
        {
            password.Clear();
            confirm.Clear();
        }
        base.Dispose(disposing);
    }
}
