/*
 * Shows a single-window Windows Forms wizard that installs, updates or uninstalls the product. The
 * constructor fixes the mode from the uninstall flag and InstallerEngine.PackageMode. BuildLayout
 * then picks every caption, checklist and button label from that mode and from
 * InstallerEngine.IsInstalled and IsFullyInstalled. Clicking the primary button runs
 * InstallerEngine.Install or Uninstall on a worker thread, feeds progress back through
 * Progress<InstallProgress>, and then turns the button into Finish. A second click closes the
 * form, first opening the Back Office when asked; a failure restores the controls so the user can
 * retry.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace OblaRo.ProductEdge.Setup;

internal sealed class InstallerForm : Form
{
    private readonly bool _uninstallMode;
    /// <summary>
    /// True only when not uninstalling and the package is UpdateOnly, so an uninstall request
    /// always wins over the package mode.
    /// </summary>
    private readonly bool _updateOnlyMode;
    private readonly InstallerEngine _engine = new();
    private readonly Label _title = new();
    private readonly Label _description = new();
    private readonly Label _status = new();
    private readonly ProgressBar _progress = new();
    private readonly CheckBox _desktopShortcut = new();
    private readonly CheckBox _removeData = new();
    private readonly CheckBox _openAfterInstall = new();
    private readonly Button _primaryButton = new();
    private readonly Button _cancelButton = new();
    /// <summary>
    /// Set only after a successful run; it switches the primary button from starting the work to
    /// closing the form.
    /// </summary>
    private bool _finished;
    /// <summary>
    /// Copied from the install result and handed to OpenBackOffice on Finish; it stays false in
    /// uninstall mode.
    /// </summary>
    private bool _firstInstallation;

    public InstallerForm(bool uninstallMode)
    {
        _uninstallMode = uninstallMode;
        _updateOnlyMode = !uninstallMode && InstallerEngine.PackageMode == InstallerPackageMode.UpdateOnly;
        Text = uninstallMode ? "Uninstall OblaRo Product Edge" : _updateOnlyMode ? "OblaRo Product Edge Update" : "OblaRo Product Edge Setup";
        ClientSize = new Size(820, 560);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        BackColor = Color.FromArgb(246, 248, 252);
        Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
        Icon = SystemIcons.Application;
        // BuildLayout reads the mode fields, so it must run after they are assigned above.
        BuildLayout();
    }

    private void BuildLayout()
    {
        var sidePanel = new GradientPanel
        {
            Dock = DockStyle.Left,
            Width = 275,
            StartColor = Color.FromArgb(3, 10, 32),
            EndColor = Color.FromArgb(18, 38, 87)
        };
        Controls.Add(sidePanel);

        var logo = new PictureBox
        {
            Size = new Size(150, 150),
            Location = new Point(62, 74),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent
        };
        // LoadBrandImage returns null when the resource is not embedded, which leaves the picture
        // box empty.
        logo.Image = LoadBrandImage();
        sidePanel.Controls.Add(logo);
        sidePanel.Controls.Add(new Label
        {
            Text = "OblaRo",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 27F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(55, 242),
            BackColor = Color.Transparent
        });
        sidePanel.Controls.Add(new Label
        {
            Text = "PRODUCT EDGE",
            ForeColor = Color.FromArgb(85, 190, 255),
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(81, 300),
            BackColor = Color.Transparent
        });
        sidePanel.Controls.Add(new Label
        {
            Text = _updateOnlyMode ? "APPLICATION UPDATE\r\nLOCAL DATA PRESERVED" : "LOCAL BACK OFFICE\r\nFIREBIRD · LOCAL NETWORK",
            ForeColor = Color.FromArgb(174, 188, 218),
            Font = new Font("Segoe UI", 8F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            AutoSize = false,
            Size = new Size(245, 46),
            Location = new Point(15, 426),
            BackColor = Color.Transparent
        });

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(42, 38, 38, 30) };
        Controls.Add(content);
        // Docking lays out controls from the back of the z-order to the front, so the Fill panel
        // must be frontmost to take only the space right of the 275-pixel side panel instead of
        // covering it.
        content.BringToFront();

        // Precedence is uninstall, then update-only, then whether an installation already exists.
        _title.Text = _uninstallMode ? "Uninstall Product Edge" : _updateOnlyMode ? "Update Product Edge" : InstallerEngine.IsInstalled ? "Update or repair Product Edge" : "Install Product Edge";
        _title.Font = new Font("Segoe UI", 21F, FontStyle.Bold);
        _title.ForeColor = Color.FromArgb(8, 20, 48);
        _title.AutoSize = true;
        _title.Location = new Point(42, 36);
        content.Controls.Add(_title);

        // Falls back to an empty string when the assembly has no informational version attribute,
        // which leaves the version label blank.
        var version = typeof(InstallerForm).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), inherit: false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion ?? string.Empty;
        var versionLabel = new Label
        {
            Text = string.IsNullOrWhiteSpace(version) ? string.Empty : "Version " + version.Split('+')[0],
            ForeColor = Color.FromArgb(28, 84, 224),
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(44, 82)
        };
        content.Controls.Add(versionLabel);

        _description.Text = _uninstallMode
            ? "This removes the application and Windows service. Your PELRAVEL.DAT and Firebird settings are preserved unless you choose to remove them."
            : _updateOnlyMode
                ? "Updates only the Product Edge application. Existing PELRAVEL.DAT, Firebird databases, connection settings, and local data are preserved."
                : "A complete first-time installation. Everything needed to run OblaRo Back Office on this computer is included.";
        _description.ForeColor = Color.FromArgb(72, 88, 116);
        _description.AutoSize = false;
        _description.Size = new Size(455, 54);
        _description.Location = new Point(43, 112);
        content.Controls.Add(_description);

        var checklist = new Panel
        {
            Location = new Point(43, 174),
            Size = new Size(457, 164),
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };
        content.Controls.Add(checklist);
        // Each mode lists exactly four items; the fourth (index 3) is drawn bold and green, and
        // rows sit 35 pixels apart from y=18, so the last row lands at y=123 inside the 164-pixel
        // panel.
        var items = _uninstallMode
            ? new[] { "Windows background service", "Local Back Office application", "Local network and Start menu access", "Keep local configuration and connection data" }
            : _updateOnlyMode
                ? new[] { "Updated Product Edge application files", "Updated OblaRo Back Office web application", "Automatic backup, verification, and rollback", "Keeps PELRAVEL.DAT, Firebird, settings, and local data" }
                : new[] { "Product Edge Windows service and .NET runtime", "OblaRo Back Office web application", "Firebird provider and PELRAVEL.DAT configuration", "Private local-network access and automatic recovery" };
        for (var index = 0; index < items.Length; index++)
        {
            checklist.Controls.Add(new Label
            {
                Text = "✓  " + items[index],
                ForeColor = index == 3 ? Color.FromArgb(28, 125, 80) : Color.FromArgb(24, 42, 75),
                Font = new Font("Segoe UI", 9.5F, index == 3 ? FontStyle.Bold : FontStyle.Regular),
                AutoSize = true,
                Location = new Point(22, 18 + (index * 35))
            });
        }

        _desktopShortcut.Text = "Create a desktop shortcut";
        _desktopShortcut.Checked = true;
        _desktopShortcut.AutoSize = true;
        _desktopShortcut.Location = new Point(44, 354);
        // Shares its location with _removeData; the two visibility conditions never hold together,
        // so at most one of them shows.
        _desktopShortcut.Visible = !_uninstallMode && !_updateOnlyMode;
        content.Controls.Add(_desktopShortcut);

        _removeData.Text = "Also remove local settings and connection data";
        _removeData.Checked = false;
        _removeData.AutoSize = true;
        _removeData.ForeColor = Color.FromArgb(160, 42, 42);
        _removeData.Location = new Point(44, 354);
        _removeData.Visible = _uninstallMode;
        content.Controls.Add(_removeData);

        // In update-only mode the status explains the requirement for a complete installation, and
        // the primary button is disabled further down when that requirement is not met.
        _status.Text = _uninstallMode
            ? "Ready to uninstall."
            : _updateOnlyMode
                ? InstallerEngine.IsFullyInstalled ? "Ready to update. The existing configuration will be preserved." : "Product Edge must be installed with the complete Setup first."
            : InstallerEngine.IsInstalled
                ? "The existing configuration will be preserved."
                : "Ready for the first installation.";
        _status.ForeColor = Color.FromArgb(72, 88, 116);
        _status.AutoSize = false;
        _status.Size = new Size(455, 42);
        _status.Location = new Point(44, 390);
        content.Controls.Add(_status);

        _progress.Location = new Point(44, 429);
        _progress.Size = new Size(455, 8);
        _progress.Style = ProgressBarStyle.Continuous;
        _progress.Visible = false;
        content.Controls.Add(_progress);

        _openAfterInstall.Text = "Open OblaRo Back Office";
        _openAfterInstall.Checked = true;
        _openAfterInstall.AutoSize = true;
        _openAfterInstall.Location = new Point(44, 455);
        _openAfterInstall.Visible = false;
        content.Controls.Add(_openAfterInstall);

        _cancelButton.Text = "Cancel";
        _cancelButton.Size = new Size(105, 42);
        _cancelButton.Location = new Point(277, 492);
        _cancelButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        _cancelButton.FlatStyle = FlatStyle.Flat;
        _cancelButton.FlatAppearance.BorderColor = Color.FromArgb(204, 214, 232);
        _cancelButton.BackColor = Color.White;
        // Cancel is disabled while work runs and re-enabled on failure; it is never re-enabled
        // after success, leaving Finish as the way out.
        _cancelButton.Click += delegate { Close(); };
        content.Controls.Add(_cancelButton);

        _primaryButton.Text = _uninstallMode ? "Uninstall" : _updateOnlyMode ? "Update now" : InstallerEngine.IsInstalled ? "Update / Repair" : "Install now";
        _primaryButton.Size = new Size(145, 42);
        _primaryButton.Location = new Point(390, 492);
        _primaryButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        _primaryButton.FlatStyle = FlatStyle.Flat;
        _primaryButton.FlatAppearance.BorderSize = 0;
        _primaryButton.BackColor = _uninstallMode ? Color.FromArgb(209, 48, 48) : Color.FromArgb(28, 78, 232);
        _primaryButton.ForeColor = Color.White;
        _primaryButton.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        _primaryButton.Click += PrimaryButton_Click;
        // An update-only package cannot run over a missing or partial installation, so only Cancel
        // stays usable.
        if (_updateOnlyMode && !InstallerEngine.IsFullyInstalled)
        {
            _primaryButton.Enabled = false;
        }
        content.Controls.Add(_primaryButton);
    }

    /// <summary>
    /// Runs in two phases: before _finished it performs the operation; after a successful run the
    /// same button acts as Finish.
    /// </summary>
    private async void PrimaryButton_Click(object? sender, EventArgs eventArgs)
    {
        if (_finished)
        {
            // Only install and update runs offer to open the Back Office; uninstall just closes.
            if (!_uninstallMode && _openAfterInstall.Checked)
            {
                InstallerEngine.OpenBackOffice(_firstInstallation);
            }
            Close();
            return;
        }

        if (_uninstallMode && _removeData.Checked)
        {
            // Declining returns before any control is disabled, so the form stays exactly as it
            // was.
            if (MessageBox.Show(
                    "This will also delete the saved PELRAVEL.DAT path, Firebird connection settings, local cache, and installer backups. The Firebird database itself will not be deleted. Continue?",
                    "Remove local Product Edge data",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
        }

        // Inputs are locked because the worker lambdas read _desktopShortcut.Checked and
        // _removeData.Checked while the operation runs.
        _primaryButton.Enabled = false;
        _cancelButton.Enabled = false;
        _desktopShortcut.Enabled = false;
        _removeData.Enabled = false;
        _progress.Visible = true;
        // A small starting value shows the bar moving before the first progress report arrives.
        _progress.Value = 2;
        _status.Text = _uninstallMode ? "Removing Product Edge..." : _updateOnlyMode ? "Preparing the application update..." : "Preparing the complete installation...";
        // Progress<T> is created on the UI thread, so its callback runs there and may touch the
        // controls; Clamp keeps the value inside the bar's 0–100 range, turning a report of 105
        // into 100 and -3 into 0.
        var progress = new Progress<InstallProgress>(value =>
        {
            _status.Text = value.Message;
            _progress.Value = Math.Clamp(value.Percent, 0, 100);
        });
        try
        {
            if (_uninstallMode)
            {
                // Task.Run keeps the window responsive; the await resumes on the UI thread, so the
                // label updates after it are allowed.
                await Task.Run(() => _engine.Uninstall(_removeData.Checked, progress));
                _title.Text = "Product Edge was removed";
                _description.Text = _removeData.Checked
                    ? "The application, service, shortcuts, and local Product Edge settings were removed."
                    : "The application, service, and shortcuts were removed. Local connection settings were preserved.";
                _status.Text = "Uninstall completed successfully.";
            }
            else
            {
                var result = await Task.Run(() => _engine.Install(_desktopShortcut.Checked, progress));
                _firstInstallation = result.FirstInstallation;
                _title.Text = _updateOnlyMode ? "Product Edge was updated" : "Product Edge is ready";
                _description.Text = _updateOnlyMode
                    ? "The application update was installed and verified. PELRAVEL.DAT, Firebird, settings, and local data were preserved."
                : result.FirstInstallation
                    ? "The complete platform was installed. Continue with PELRAVEL.DAT and Firebird configuration."
                    : "Product Edge was updated and verified. Your existing local configuration was preserved.";
                _status.Text = "The Windows service is running correctly.";
                // Schema preparation is optional: when present, its summary replaces the service
                // message, its title replaces the heading unless verified, and its exit code
                // becomes the process exit code.
                if (result.ModifierSchemaPreparation is { } schemaPreparation)
                {
                    _status.Text = schemaPreparation.Summary;
                    if (!schemaPreparation.Verified)
                    {
                        _title.Text = schemaPreparation.WindowTitle;
                    }
                    Environment.ExitCode = schemaPreparation.ExitCode;
                }
                // The open checkbox appears only after a successful install or update, keeping its
                // default checked state.
                _openAfterInstall.Visible = true;
            }

            _progress.Value = 100;
            _finished = true;
            _primaryButton.Enabled = true;
            _primaryButton.Text = "Finish";
            _primaryButton.BackColor = Color.FromArgb(22, 142, 87);
            // Making Finish the accept button lets Enter close the form.
            AcceptButton = _primaryButton;
        }
        catch (Exception exception)
        {
            // _finished stays false and the controls are re-enabled, so the next click reruns the
            // whole operation; the title and description keep their pre-run text.
            _status.Text = "The operation could not be completed.";
            _progress.Visible = false;
            _primaryButton.Enabled = true;
            _cancelButton.Enabled = true;
            _desktopShortcut.Enabled = true;
            _removeData.Enabled = true;
            MessageBox.Show(exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static Image? LoadBrandImage()
    {
        // Returns null when the manifest resource name is not found, so a missing logo never stops
        // the form from opening.
        using var stream = typeof(InstallerForm).Assembly.GetManifestResourceStream("OblaRo.ProductEdge.Setup.brand.png");
        if (stream is null)
        {
            return null;
        }
        using var image = Image.FromStream(stream);
        // Image.FromStream needs its stream kept open for the image's lifetime, so the pixels are
        // copied into a new Bitmap before both the stream and the source image are disposed.
        return new Bitmap(image);
    }

    /// <summary>
    /// Paints its background as a top-to-bottom gradient: the 90-degree angle runs from StartColor
    /// at the top to EndColor at the bottom.
    /// </summary>
    private sealed class GradientPanel : Panel
    {
        /// <summary>
        /// Hidden keeps the designer from serializing these init-only colors, which are set only
        /// through an object initializer.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Color StartColor { get; init; } = Color.Black;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Color EndColor { get; init; } = Color.DarkBlue;

        protected override void OnPaintBackground(PaintEventArgs eventArgs)
        {
            using var brush = new LinearGradientBrush(ClientRectangle, StartColor, EndColor, 90F);
            eventArgs.Graphics.FillRectangle(brush, ClientRectangle);
        }
    }
}
