/*
 * Runs a setup wizard window whose page is chosen by the integer _step. The values are -1 for the
 * maintenance page shown when SetupEngine reports an existing install, 0 for the terms, 1 for the
 * location and shortcut options, and 2 for the completion page. RenderStep rebuilds the content
 * panel for the current step, and UpdateButtons then sets the footer buttons from the same value,
 * so every change to _step must be followed by RenderStep. Install and repair run their
 * SetupEngine calls in sequence on worker threads while RenderProgress keeps all buttons disabled,
 * which also blocks closing. ExitCode records the outcome for the caller, using Program constants
 * or a failure code mapped from the exception.
 */
using System.Diagnostics;

namespace MelmeDorSetup;

internal sealed class SetupForm : Form
{
    private const string AppName = "MelmeDor";
    private const string Version = "1.015.26";
    private const string Publisher = "MelmeDor Software";

    /// <summary>
    /// Each Render method empties and refills this panel, while the header and the footer buttons
    /// stay in place for the form's lifetime.
    /// </summary>
    private readonly Panel _content = new() { Dock = DockStyle.Fill, Padding = new Padding(34, 24, 34, 24) };
    private readonly Button _back = new() { Text = "Back", Width = 92, Enabled = false };
    private readonly Button _next = new() { Text = "Next", Width = 92 };
    private readonly Button _cancel = new() { Text = "Cancel", Width = 92 };
    private readonly TextBox _installPath = new();
    /// <summary>
    /// The checkboxes and _installPath are created once as fields, so their values survive page
    /// rebuilds. For example, going Back from options to terms keeps the agreement ticked.
    /// </summary>
    private readonly CheckBox _agree = new() { Text = "I agree to the MelmeDor Terms of Use and License Agreement.", AutoSize = true };
    private readonly CheckBox _desktopShortcut = new() { Text = "Create Desktop shortcut", Checked = true, AutoSize = true };
    private readonly CheckBox _startMenuShortcut = new() { Text = "Create Start Menu shortcut", Checked = true, AutoSize = true };
    private readonly CheckBox _launchAfterInstall = new() { Text = "Launch MelmeDor after install", Checked = false, AutoSize = true };
    private readonly Label _status = new() { AutoSize = false, Height = 54, Dock = DockStyle.Top };
    private readonly ProgressBar _progress = new() { Style = ProgressBarStyle.Marquee, Dock = DockStyle.Top, Height = 12 };
    /// <summary>
    /// The Repair and Uninstall buttons get their handlers once in the constructor, and
    /// RenderMaintenance only places them on the page.
    /// </summary>
    private readonly Button _repairButton = new() { Text = "Repair", Width = 112, Height = 36 };
    private readonly Button _uninstallButton = new() { Text = "Uninstall", Width = 112, Height = 36 };

    /// <summary>
    /// Page index: -1 maintenance, 0 terms, 1 options, 2 complete. It starts at 0 unless an
    /// existing install folder is found.
    /// </summary>
    private int _step;
    /// <summary>
    /// Holds the existing install folder as reported by SetupEngine and may be blank. Repair and
    /// the uninstaller use this value, not the text box.
    /// </summary>
    private string _installedPath;

    /// <summary>
    /// Read by the caller after the form closes. It holds a Program exit constant, or a failure
    /// code mapped from an exception.
    /// </summary>
    public int ExitCode { get; private set; }

    public SetupForm()
    {
        Text = "MelmeDor Setup";
        Width = 720;
        Height = 540;
        MinimumSize = new Size(680, 500);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackColor = Color.FromArgb(22, 26, 34);
        ForeColor = Color.White;

        _installPath.Text = SetupEngine.GetDefaultInstallPath();
        // A non-blank existing path replaces the default location and sends the wizard to the
        // maintenance page, skipping terms and options.
        _installedPath = SetupEngine.GetInstalledPath();
        if (!string.IsNullOrWhiteSpace(_installedPath))
        {
            _installPath.Text = _installedPath;
            _step = -1;
        }

        var header = BuildHeader();
        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 72,
            Padding = new Padding(18),
            BackColor = Color.FromArgb(18, 22, 28)
        };

        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            FlowDirection = FlowDirection.LeftToRight,
            Width = 330,
            WrapContents = false
        };
        foreach (var button in new[] { _back, _next, _cancel })
        {
            button.Height = 34;
            button.Margin = new Padding(6, 0, 0, 0);
        }
        buttonPanel.Controls.AddRange(new Control[] { _back, _next, _cancel });
        footer.Controls.Add(buttonPanel);

        // The Fill panel is added first and the edge-docked footer and header after it. Under
        // WinForms docking order, the header and footer then claim their edges and the content
        // panel fills only the space between them.
        Controls.Add(_content);
        Controls.Add(footer);
        Controls.Add(header);

        _back.Click += (_, _) =>
        {
            // This keeps Back from going below the terms page. Back is also hidden on the
            // maintenance and complete pages.
            if (_step > 0)
            {
                _step--;
                RenderStep();
            }
        };

        // Next acts by step: it advances from terms, starts the install from options, and
        // otherwise closes with success. The last case is reached only on the complete page, since
        // Next is hidden at -1.
        _next.Click += async (_, _) =>
        {
            if (_step == 0)
            {
                _step = 1;
                RenderStep();
            }
            else if (_step == 1)
            {
                // InstallAsync moves _step to 2 itself on success. On failure it leaves the wizard
                // on step 1.
                await InstallAsync();
            }
            else
            {
                ExitCode = Program.ExitSuccess;
                Close();
            }
        };

        _cancel.Click += (_, _) =>
        {
            // Cancel reports user cancellation on every page where it is visible, including
            // maintenance.
            ExitCode = Program.ExitUserCancelled;
            Close();
        };

        _repairButton.Click += async (_, _) => await RepairAsync();
        _uninstallButton.Click += (_, _) => StartInstalledUninstaller();
        _agree.CheckedChanged += (_, _) => UpdateButtons();
        // The constructor only builds the frame; this first render fills in the starting page and
        // button states.
        RenderStep();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // While an install or repair runs (RenderProgress disables Cancel until it ends), the form
        // stays open, so the work is never left half done.
        if (!_cancel.Enabled)
        {
            e.Cancel = true;
            return;
        }

        // Closing before the complete page turns a code still equal to success into
        // user-cancelled. This covers the title-bar close and the uninstaller launch from
        // maintenance. A failure code left by a failed install or repair is kept, and closing from
        // the complete page keeps success.
        if (_step < 2 && ExitCode == Program.ExitSuccess)
        {
            ExitCode = Program.ExitUserCancelled;
        }
        base.OnFormClosing(e);
    }

    private Panel BuildHeader()
    {
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 92,
            Padding = new Padding(24, 14, 24, 12),
            BackColor = Color.FromArgb(16, 20, 26)
        };

        var logo = new PictureBox
        {
            Width = 190,
            Dock = DockStyle.Left,
            SizeMode = PictureBoxSizeMode.Zoom
        };
        try
        {
            logo.Image = Image.FromStream(SetupEngine.GetResource("logo.png"));
        }
        catch
        {
            // The installer still works without the embedded logo if the resource is unavailable.
        }

        var title = new Label
        {
            Text = $"MelmeDor Setup{Environment.NewLine}Version {Version}",
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 16, FontStyle.Bold),
            ForeColor = Color.White
        };

        // The Fill title is added before the Left-docked logo, so the logo takes its left strip
        // and the title fills the rest.
        header.Controls.Add(title);
        header.Controls.Add(logo);
        return header;
    }

    private void RenderStep()
    {
        // Clearing drops the previous page's controls. Field controls such as _agree are re-added
        // only by the page that shows them.
        _content.Controls.Clear();
        _cancel.Visible = true;
        if (_step == -1)
        {
            RenderMaintenance();
        }
        else if (_step == 0)
        {
            RenderTerms();
        }
        else if (_step == 1)
        {
            RenderOptions();
        }
        else
        {
            RenderComplete();
        }
        // UpdateButtons runs after the page-specific work so its button states are the ones that
        // stay. For example, it repeats the Finish text and hidden Cancel that RenderComplete
        // sets.
        UpdateButtons();
    }

    private void RenderMaintenance()
    {
        var layout = CreatePageLayout();
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(CreateTitle("MelmeDor Is Already Installed"), 0, 0);
        // At this step _installedPath is non-blank, because the constructor only chooses step -1
        // in that case.
        layout.Controls.Add(CreateBodyLabel($"MelmeDor is already installed on this PC. Repair will reinstall the app files to the existing install folder and overwrite installed files. Saved settings, metadata, cache, and user data are kept.{Environment.NewLine}{Environment.NewLine}Install folder:{Environment.NewLine}{_installedPath}"), 0, 1);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        _repairButton.Margin = new Padding(0, 8, 12, 0);
        _uninstallButton.Margin = new Padding(0, 8, 12, 0);
        buttons.Controls.AddRange(new Control[] { _repairButton, _uninstallButton });

        layout.Controls.Add(buttons, 0, 2);
        _content.Controls.Add(layout);
    }

    private void RenderTerms()
    {
        var layout = CreatePageLayout();
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.Controls.Add(CreateTitle("Terms Of Use And License Agreement"), 0, 0);
        // The terms text is loaded from SetupEngine each time this page is rendered, including
        // after Back.
        layout.Controls.Add(CreateBodyBox(SetupEngine.LoadTermsText()), 0, 1);
        _agree.Dock = DockStyle.Fill;
        _agree.Padding = new Padding(4, 8, 0, 0);
        _agree.ForeColor = Color.White;
        layout.Controls.Add(_agree, 0, 2);
        _content.Controls.Add(layout);
    }

    private void RenderOptions()
    {
        var layout = CreatePageLayout();
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(CreateTitle("Choose Install Location"), 0, 0);
        layout.Controls.Add(CreateBodyLabel("Choose where MelmeDor should be installed. The default location does not require administrator permission. Protected folders such as Program Files may require elevated permission."), 0, 1);

        var pathGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(0, 4, 0, 0) };
        pathGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        pathGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96));
        _installPath.Dock = DockStyle.Fill;
        var browse = new Button { Text = "Browse", Dock = DockStyle.Fill };
        browse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog();
            // The dialog starts at the typed path only if that folder exists. Otherwise an empty
            // SelectedPath is passed to the dialog.
            dialog.SelectedPath = Directory.Exists(_installPath.Text) ? _installPath.Text : "";
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                // The chosen folder is treated as a parent. Picking C:\Apps yields
                // C:\Apps\MelmeDor, so files never land directly in the selected folder.
                _installPath.Text = Path.Combine(dialog.SelectedPath, AppName);
            }
        };
        pathGrid.Controls.Add(_installPath, 0, 0);
        pathGrid.Controls.Add(browse, 1, 0);
        layout.Controls.Add(pathGrid, 0, 2);

        var options = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(0, 14, 0, 0), WrapContents = false };
        foreach (var check in new[] { _desktopShortcut, _startMenuShortcut, _launchAfterInstall })
        {
            check.ForeColor = Color.White;
            check.Margin = new Padding(0, 0, 0, 10);
        }
        options.Controls.AddRange(new Control[] { _desktopShortcut, _startMenuShortcut, _launchAfterInstall });
        layout.Controls.Add(options, 0, 3);
        _content.Controls.Add(layout);
    }

    /// <summary>
    /// Called once per phase to swap in a page with a title, the status message and a marquee bar.
    /// Disabling Cancel is what OnFormClosing checks, and the buttons come back only when
    /// RenderStep calls UpdateButtons after success or failure.
    /// </summary>
    private void RenderProgress(string message)
    {
        _content.Controls.Clear();
        _status.Text = message;
        var layout = CreatePageLayout();
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(CreateTitle("Installing MelmeDor"), 0, 0);
        _status.ForeColor = Color.White;
        layout.Controls.Add(_status, 0, 1);
        layout.Controls.Add(_progress, 0, 2);
        _content.Controls.Add(layout);
        _back.Enabled = false;
        _next.Enabled = false;
        _cancel.Enabled = false;
    }

    private void RenderComplete()
    {
        var layout = CreatePageLayout();
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(CreateTitle("Installation Complete"), 0, 0);
        layout.Controls.Add(CreateBodyLabel("MelmeDor was installed successfully. You can open it from the shortcut or from the install folder."), 0, 1);
        _content.Controls.Add(layout);
        _next.Text = "Finish";
        _cancel.Visible = false;
    }

    private async Task InstallAsync()
    {
        // The path is trimmed, and a blank path shows a warning while the wizard stays on the
        // options page.
        var installDir = _installPath.Text.Trim();
        if (string.IsNullOrWhiteSpace(installDir))
        {
            MessageBox.Show(this, "Choose an install location.", AppName + " Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // Each SetupEngine call runs on the thread pool through Task.Run so the window keeps
            // painting, and the await resumes on the UI thread before the next RenderProgress.
            // Running processes are stopped before files are overwritten. Shortcuts and uninstall
            // registration come only after the files are in place.
            RenderProgress("Closing MelmeDor if it is running...");
            await Task.Run(() => SetupEngine.StopInstalledProcesses(installDir));
            RenderProgress("Extracting MelmeDor files...");
            await Task.Run(() => SetupEngine.InstallFiles(installDir));
            RenderProgress("Creating shortcuts...");
            await Task.Run(() => SetupEngine.CreateShortcuts(installDir, _desktopShortcut.Checked, _startMenuShortcut.Checked));
            RenderProgress("Registering uninstaller...");
            await Task.Run(() => SetupEngine.RegisterUninstall(installDir));
        }
        catch (Exception ex)
        {
            // Any exception skips the remaining phases and stores the mapped failure code.
            // RenderStep then redraws the options page, since _step is still 1, so the user can
            // change the path and retry.
            ExitCode = Program.MapFailureToExitCode(ex);
            MessageBox.Show(this, ex.Message, AppName + " Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            RenderStep();
            return;
        }

        // The app is launched only after every phase succeeded, from MelmeDor.exe inside the
        // chosen folder with that folder as working directory.
        if (_launchAfterInstall.Checked)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(installDir, "MelmeDor.exe"),
                WorkingDirectory = installDir,
                UseShellExecute = true
            });
        }

        // _step is set before RenderStep so the complete page and the Finish button are drawn.
        _step = 2;
        ExitCode = Program.ExitSuccess;
        RenderStep();
    }

    private async Task RepairAsync()
    {
        // This is reached only from the maintenance page, which exists only when _installedPath
        // was non-blank. The blank check is a further guard.
        var installDir = _installedPath.Trim();
        if (string.IsNullOrWhiteSpace(installDir))
        {
            MessageBox.Show(this, "MelmeDor could not find the existing install folder.", AppName + " Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            RenderProgress("Repairing MelmeDor files...");
            await Task.Run(() => SetupEngine.StopInstalledProcesses(installDir));
            await Task.Run(() => SetupEngine.InstallFiles(installDir));
            RenderProgress("Refreshing shortcuts...");
            // Repair ignores the shortcut checkboxes and recreates both the desktop and Start Menu
            // shortcuts.
            await Task.Run(() => SetupEngine.CreateShortcuts(installDir, true, true));
            RenderProgress("Refreshing uninstaller...");
            await Task.Run(() => SetupEngine.RegisterUninstall(installDir));
        }
        catch (Exception ex)
        {
            // On failure _step is still -1, so RenderStep returns to the maintenance page with
            // Repair available again.
            ExitCode = Program.MapFailureToExitCode(ex);
            MessageBox.Show(this, ex.Message, AppName + " Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            RenderStep();
            return;
        }

        _step = 2;
        ExitCode = Program.ExitSuccess;
        RenderStep();
    }

    /// <summary>
    /// Launches MelmeDor_Uninstall.exe from the existing install folder, or warns if the folder is
    /// blank or the file is missing.
    /// </summary>
    private void StartInstalledUninstaller()
    {
        var installDir = _installedPath.Trim();
        var uninstaller = string.IsNullOrWhiteSpace(installDir)
            ? ""
            : Path.Combine(installDir, "MelmeDor_Uninstall.exe");
        if (string.IsNullOrWhiteSpace(uninstaller) || !File.Exists(uninstaller))
        {
            MessageBox.Show(this, "MelmeDor could not find the installed uninstaller.", AppName + " Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Process.Start(new ProcessStartInfo
        {
            FileName = uninstaller,
            WorkingDirectory = installDir,
            UseShellExecute = true
        });
        // Setup closes without waiting for the uninstaller. With _step at -1, OnFormClosing turns
        // a success code into user-cancelled.
        Close();
    }

    /// <summary>
    /// This is the shared single-column page grid. Each Render method adds its own row styles,
    /// ending with a 100 percent row that absorbs the leftover height.
    /// </summary>
    private static TableLayoutPanel CreatePageLayout()
    {
        return new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(20, 8, 20, 8),
            BackColor = Color.FromArgb(22, 26, 34)
        };
    }

    private static Label CreateTitle(string text)
    {
        return new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 18, FontStyle.Bold),
            ForeColor = Color.White,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Padding = new Padding(0, 0, 0, 6)
        };
    }

    private static Label CreateBodyLabel(string text)
    {
        return new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10),
            ForeColor = Color.FromArgb(222, 228, 236),
            Padding = new Padding(0, 8, 0, 8)
        };
    }

    private static RichTextBox CreateBodyBox(string text)
    {
        return new RichTextBox
        {
            Text = text,
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(22, 26, 34),
            ForeColor = Color.FromArgb(222, 228, 236),
            Font = new Font("Segoe UI", 10),
            DetectUrls = false,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            Margin = new Padding(0, 8, 0, 8),
            Padding = new Padding(14, 12, 14, 12)
        };
    }

    /// <summary>
    /// Trace: on step 0 with the box unticked, Back is hidden and Next is shown but disabled with
    /// the text Next, and ticking the box fires CheckedChanged to enable it. On step 1, Back is
    /// enabled and Next reads Install. On step 2, Cancel and Back are hidden and Next reads Finish.
    /// </summary>
    private void UpdateButtons()
    {
        // The maintenance page uses its own Repair and Uninstall buttons, so only Cancel stays in
        // the footer.
        if (_step == -1)
        {
            _cancel.Visible = true;
            _cancel.Enabled = true;
            _next.Visible = false;
            _back.Visible = false;
            return;
        }

        _cancel.Visible = _step < 2;
        // Re-enabling Cancel here is what lets the window close again after an install or repair
        // has finished or failed.
        _cancel.Enabled = true;
        _next.Visible = true;
        _back.Visible = _step > 0 && _step < 2;
        _back.Enabled = _back.Visible;
        _next.Enabled = _step != 0 || _agree.Checked;
        _next.Text = _step == 1 ? "Install" : _step == 2 ? "Finish" : "Next";
    }
}
