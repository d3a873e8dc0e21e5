/*
 * Window for editing the bootstrap settings of a Caldelia.Web folder and controlling the app in
 * two ways: as a process launched by this window through ManagedWebHost, or as a Windows service
 * through WindowsServiceManager. The constructor builds the controls, finds the folder, loads its
 * settings file into the fields and starts a timer that polls status. Start, Restart and Install
 * service each save the fields to the file before acting. Closing the window stops the timer,
 * cancels the shared token and stops the launched process.
 */
using System.Diagnostics;
using System.ServiceProcess;

namespace Caldelia.Manager;

internal sealed class MainForm : System.Windows.Forms.Form
{
    private readonly ManagedWebHost _webHost = new();
    /// <summary>
    /// Passed to every start and restart of the launched process, and cancelled when the form
    /// closes.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Polls service and process status so the labels stay current between button clicks.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refreshTimer = new();

    private readonly System.Windows.Forms.TextBox _webHostPath = new();
    private readonly System.Windows.Forms.TextBox _appUrl = new();
    private readonly System.Windows.Forms.TextBox _adminEmail = new();
    private readonly System.Windows.Forms.TextBox _adminPassword = new();
    private readonly System.Windows.Forms.TextBox _openAiApiKey = new();
    private readonly System.Windows.Forms.TextBox _openAiModel = new();
    private readonly System.Windows.Forms.TextBox _rhApiKey = new();
    private readonly System.Windows.Forms.TextBox _rhPrivateKey = new();
    private readonly System.Windows.Forms.CheckBox _liveTrade = new();
    private readonly System.Windows.Forms.Label _serviceStatus = new();
    private readonly System.Windows.Forms.Label _processStatus = new();
    private readonly System.Windows.Forms.LinkLabel _appLink = new();
    private readonly System.Windows.Forms.StatusStrip _statusStrip = new();
    private readonly System.Windows.Forms.ToolStripStatusLabel _statusText = new();

    public MainForm(ManagerOptions options)
    {
        Text = "CALDELIA Manager";
        Width = 980;
        Height = 720;
        MinimumSize = new Size(860, 620);
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;

        // The layout must exist before the folder path is set, and the path must be set before
        // loading, because LoadBootstrapSettings reads the file from _webHostPath.Text.
        BuildLayout();
        _webHostPath.Text = ManagedWebHost.ResolveWebHostDirectory(options.WebHostDirectory);
        LoadBootstrapSettings();
        RefreshStatus();

        _refreshTimer.Interval = 2500;
        _refreshTimer.Tick += (_, _) => RefreshStatus();
        _refreshTimer.Start();

        // The timer is stopped first so that a late Tick cannot call RefreshStatus on the host
        // after it has been disposed. The token is cancelled before stopping, and everything is
        // disposed only after StopAsync finishes.
        FormClosing += async (_, _) =>
        {
            _refreshTimer.Stop();
            _shutdown.Cancel();
            await _webHost.StopAsync();
            _webHost.Dispose();
            _shutdown.Dispose();
        };
    }

    private void BuildLayout()
    {
        var root = new TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new System.Windows.Forms.Padding(18),
            AutoScroll = true
        };
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        // Only the settings grid row takes a percentage; it absorbs the remaining height while the
        // other rows size to their content.
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

        var header = new System.Windows.Forms.Label
        {
            Text = "Manage Caldelia.Web",
            Font = new Font(Font.FontFamily, 18f, FontStyle.Bold),
            AutoSize = true,
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 12)
        };

        var statusPanel = new TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Top,
            ColumnCount = 3,
            AutoSize = true,
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 14)
        };
        statusPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33));
        statusPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33));
        statusPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 34));
        _serviceStatus.AutoSize = true;
        _processStatus.AutoSize = true;
        _appLink.AutoSize = true;
        _appLink.LinkClicked += (_, _) => OpenAppLink();
        statusPanel.Controls.Add(MakeStatusBox("Service", _serviceStatus), 0, 0);
        statusPanel.Controls.Add(MakeStatusBox("Interactive process", _processStatus), 1, 0);
        statusPanel.Controls.Add(MakeStatusBox("Page", _appLink), 2, 0);

        var form = new TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            ColumnCount = 3,
            AutoSize = true
        };
        form.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 170));
        form.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
        form.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));

        AddPathRow(form, "Caldelia.Web folder", _webHostPath, BrowseForWebHost);
        AddRow(form, "App URL", _appUrl);
        AddRow(form, "Admin email", _adminEmail);
        AddPasswordRow(form, "Admin password", _adminPassword);
        AddPasswordRow(form, "OpenAI API key", _openAiApiKey);
        AddRow(form, "OpenAI model", _openAiModel);
        AddPasswordRow(form, "Robinhood API key", _rhApiKey);
        AddPasswordRow(form, "Robinhood private key", _rhPrivateKey);
        _liveTrade.Text = "Live trading enabled";
        _liveTrade.AutoSize = true;
        // This adds the row the same way AddLabel does, with an empty label in column 0, so the
        // checkbox lines up with the text boxes in column 1.
        form.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        form.RowCount += 1;
        form.Controls.Add(new System.Windows.Forms.Label(), 0, form.RowCount - 1);
        form.Controls.Add(_liveTrade, 1, form.RowCount - 1);

        var actions = new FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            Margin = new System.Windows.Forms.Padding(0, 16, 0, 0)
        };
        AddButton(actions, "Save bootstrap_settings.json", async () => await SaveBootstrapSettingsAsync());
        AddButton(actions, "Start", async () => await StartInteractiveAsync());
        AddButton(actions, "Stop", async () => await StopInteractiveAsync());
        AddButton(actions, "Restart", async () => await RestartInteractiveAsync());
        AddButton(actions, "Open page", () => OpenAppLink());
        AddButton(actions, "Install service", async () => await InstallServiceAsync());
        // The service buttons hand WindowsServiceManager methods to ServiceActionAsync, which
        // gives them the same error handling and status refresh.
        AddButton(actions, "Start service", async () => await ServiceActionAsync(WindowsServiceManager.StartAsync));
        AddButton(actions, "Stop service", async () => await ServiceActionAsync(WindowsServiceManager.StopAsync));
        AddButton(actions, "Restart service", async () => await ServiceActionAsync(WindowsServiceManager.RestartAsync));
        AddButton(actions, "Uninstall service", async () => await ServiceActionAsync(WindowsServiceManager.UninstallAsync));

        _statusStrip.Items.Add(_statusText);
        _statusText.Text = "Ready.";

        root.Controls.Add(header, 0, 0);
        root.Controls.Add(statusPanel, 0, 1);
        root.Controls.Add(form, 0, 2);
        root.Controls.Add(actions, 0, 3);
        root.Controls.Add(_statusStrip, 0, 4);

        Controls.Add(root);
    }

    private static System.Windows.Forms.Panel MakeStatusBox(string title, System.Windows.Forms.Control value)
    {
        var panel = new System.Windows.Forms.Panel
        {
            Height = 70,
            Dock = System.Windows.Forms.DockStyle.Top,
            Padding = new System.Windows.Forms.Padding(10),
            Margin = new System.Windows.Forms.Padding(0, 0, 10, 0),
            BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle
        };
        var label = new System.Windows.Forms.Label
        {
            Text = title,
            Dock = System.Windows.Forms.DockStyle.Top,
            Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
            Height = 22
        };
        // The value is added before the title because Top-docked controls that are added later sit
        // closer to the top edge. This way the title appears above the value.
        value.Dock = System.Windows.Forms.DockStyle.Top;
        panel.Controls.Add(value);
        panel.Controls.Add(label);
        return panel;
    }

    /// <summary>
    /// AddLabel appends the new row, so RowCount - 1 is that row. The text box spans columns 1 and
    /// 2 because there is no Browse button in the third column.
    /// </summary>
    private static void AddRow(TableLayoutPanel table, string label, System.Windows.Forms.TextBox textBox)
    {
        textBox.Dock = System.Windows.Forms.DockStyle.Fill;
        textBox.Margin = new System.Windows.Forms.Padding(0, 4, 8, 4);
        AddLabel(table, label);
        table.Controls.Add(textBox, 1, table.RowCount - 1);
        table.SetColumnSpan(textBox, 2);
    }

    private static void AddPasswordRow(TableLayoutPanel table, string label, System.Windows.Forms.TextBox textBox)
    {
        textBox.UseSystemPasswordChar = true;
        AddRow(table, label, textBox);
    }

    private static void AddMultilineRow(TableLayoutPanel table, string label, System.Windows.Forms.TextBox textBox)
    {
        textBox.Dock = System.Windows.Forms.DockStyle.Fill;
        textBox.Multiline = true;
        textBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
        textBox.Height = 92;
        textBox.Margin = new System.Windows.Forms.Padding(0, 4, 8, 4);
        AddLabel(table, label);
        table.Controls.Add(textBox, 1, table.RowCount - 1);
        table.SetColumnSpan(textBox, 2);
    }

    private static void AddPathRow(TableLayoutPanel table, string label, System.Windows.Forms.TextBox textBox, Action browse)
    {
        textBox.Dock = System.Windows.Forms.DockStyle.Fill;
        textBox.Margin = new System.Windows.Forms.Padding(0, 4, 8, 4);
        var button = new System.Windows.Forms.Button
        {
            Text = "Browse",
            AutoSize = true,
            Margin = new System.Windows.Forms.Padding(0, 3, 0, 3)
        };
        button.Click += (_, _) => browse();
        AddLabel(table, label);
        table.Controls.Add(textBox, 1, table.RowCount - 1);
        table.Controls.Add(button, 2, table.RowCount - 1);
    }

    private static void AddLabel(TableLayoutPanel table, string text)
    {
        table.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        table.RowCount += 1;
        table.Controls.Add(new System.Windows.Forms.Label
        {
            Text = text,
            AutoSize = true,
            Anchor = System.Windows.Forms.AnchorStyles.Left,
            Margin = new System.Windows.Forms.Padding(0, 7, 14, 7)
        }, 0, table.RowCount - 1);
    }

    /// <summary>
    /// The button is disabled while its action runs so that repeated clicks cannot start
    /// overlapping operations. The finally block re-enables it even when the action throws.
    /// </summary>
    private static void AddButton(FlowLayoutPanel panel, string text, Func<Task> action)
    {
        var button = new System.Windows.Forms.Button
        {
            Text = text,
            AutoSize = true,
            Margin = new System.Windows.Forms.Padding(0, 0, 8, 8),
            Padding = new System.Windows.Forms.Padding(8, 4, 8, 4)
        };
        button.Click += async (_, _) =>
        {
            button.Enabled = false;
            try
            {
                await action();
            }
            finally
            {
                button.Enabled = true;
            }
        };
        panel.Controls.Add(button);
    }

    /// <summary>
    /// Wraps a synchronous action in an already completed task so it can use the same disable and
    /// re-enable handling.
    /// </summary>
    private static void AddButton(FlowLayoutPanel panel, string text, Action action)
    {
        AddButton(panel, text, () =>
        {
            action();
            return Task.CompletedTask;
        });
    }

    private void BrowseForWebHost()
    {
        // The dialog opens at the current path when that folder exists; otherwise it opens at the
        // manager's own directory.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select the folder containing Caldelia.Web.exe or Caldelia.Web.dll",
            SelectedPath = System.IO.Directory.Exists(_webHostPath.Text) ? _webHostPath.Text : AppContext.BaseDirectory
        };
        if (dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
        {
            // Choosing a folder reloads the fields from that folder's file. Any unsaved edits in
            // the form are replaced.
            _webHostPath.Text = dialog.SelectedPath;
            LoadBootstrapSettings();
            RefreshStatus();
        }
    }

    private void LoadBootstrapSettings()
    {
        // Load throws before any field is assigned, so a malformed file leaves the fields as they
        // were and only shows the error.
        try
        {
            var settings = BootstrapSettingsStore.Load(_webHostPath.Text);
            _appUrl.Text = settings.AppUrl;
            _adminEmail.Text = settings.AdminEmail;
            _adminPassword.Text = settings.AdminPassword;
            _openAiApiKey.Text = settings.OpenAiApiKey;
            _openAiModel.Text = settings.OpenAiModel;
            _rhApiKey.Text = settings.RhApiKey;
            _rhPrivateKey.Text = settings.RhApiPrivKeyB64;
            _liveTrade.Checked = settings.LiveTrade;
            // File existence is checked separately because Load quietly returns defaults when the
            // file is missing.
            _statusText.Text = System.IO.File.Exists(BootstrapSettingsStore.GetPath(_webHostPath.Text))
                ? "Loaded bootstrap_settings.json."
                : "No bootstrap_settings.json found yet.";
        }
        catch (Exception ex)
        {
            ShowError("Unable to load bootstrap settings.", ex);
        }
    }

    private async Task SaveBootstrapSettingsAsync()
    {
        // Failures are reported here and not rethrown. Callers that save first, such as Start,
        // Restart and Install service, therefore go on to their next step even when the save
        // failed.
        try
        {
            var settings = ReadSettingsFromForm();
            BootstrapSettingsStore.Save(_webHostPath.Text, settings);
            _statusText.Text = $"Saved {BootstrapSettingsStore.GetPath(_webHostPath.Text)}";
            await Task.CompletedTask;
            RefreshStatus();
        }
        catch (Exception ex)
        {
            ShowError("Unable to save bootstrap settings.", ex);
        }
    }

    private async Task StartInteractiveAsync()
    {
        try
        {
            await SaveBootstrapSettingsAsync();
            // The URL returned by StartAsync is shown, which may differ from the text in the App
            // URL box.
            var url = await _webHost.StartAsync(_webHostPath.Text, _appUrl.Text, _shutdown.Token);
            _statusText.Text = $"Caldelia.Web started at {url}";
            RefreshStatus();
        }
        catch (Exception ex)
        {
            ShowError("Unable to start Caldelia.Web.", ex);
        }
    }

    private async Task StopInteractiveAsync()
    {
        await _webHost.StopAsync();
        _statusText.Text = "Caldelia.Web stopped.";
        RefreshStatus();
    }

    /// <summary>
    /// Saves first, so the restarted process sees the current field values in the file.
    /// </summary>
    private async Task RestartInteractiveAsync()
    {
        try
        {
            await SaveBootstrapSettingsAsync();
            await _webHost.RestartAsync(_webHostPath.Text, _appUrl.Text, _shutdown.Token);
            _statusText.Text = "Caldelia.Web restarted.";
            RefreshStatus();
        }
        catch (Exception ex)
        {
            ShowError("Unable to restart Caldelia.Web.", ex);
        }
    }

    private async Task InstallServiceAsync()
    {
        try
        {
            await SaveBootstrapSettingsAsync();
            await WindowsServiceManager.InstallAsync(_webHostPath.Text);
            _statusText.Text = "CALDELIA Web service installed.";
            RefreshStatus();
        }
        catch (Exception ex)
        {
            ShowError("Unable to install the CALDELIA Web service.", ex);
        }
    }

    private async Task ServiceActionAsync(Func<Task> action)
    {
        try
        {
            await action();
            _statusText.Text = "Service command completed.";
            RefreshStatus();
        }
        catch (Exception ex)
        {
            ShowError("Service command failed.", ex);
        }
    }

    /// <summary>
    /// The values are normalized before saving, so a blank App URL is written as the default URL
    /// and a blank model name as the default model.
    /// </summary>
    private BootstrapSettings ReadSettingsFromForm()
    {
        return BootstrapSettingsStore.Normalize(new BootstrapSettings
        {
            AppUrl = _appUrl.Text,
            AdminEmail = _adminEmail.Text,
            AdminPassword = _adminPassword.Text,
            OpenAiApiKey = _openAiApiKey.Text,
            OpenAiModel = _openAiModel.Text,
            RhApiKey = _rhApiKey.Text,
            RhApiPrivKeyB64 = _rhPrivateKey.Text,
            LiveTrade = _liveTrade.Checked
        });
    }

    /// <summary>
    /// GetStatus returning null is shown as "Not installed". While the launched process has a base
    /// URI, the link shows that URI; otherwise it shows the normalized App URL text.
    /// </summary>
    private void RefreshStatus()
    {
        var serviceStatus = WindowsServiceManager.GetStatus();
        _serviceStatus.Text = serviceStatus?.ToString() ?? "Not installed";
        _processStatus.Text = _webHost.IsRunning ? $"Running, PID {_webHost.ProcessId}" : "Stopped";
        var url = _webHost.BaseUri?.ToString() ?? BootstrapSettingsStore.NormalizeAppUrl(_appUrl.Text);
        _appLink.Text = url;
    }

    /// <summary>
    /// Uses the same URL choice as RefreshStatus. UseShellExecute is needed on .NET so that a URL
    /// opens in the default browser instead of being treated as an executable.
    /// </summary>
    private void OpenAppLink()
    {
        var url = _webHost.BaseUri?.ToString() ?? BootstrapSettingsStore.NormalizeAppUrl(_appUrl.Text);
        Process.Start(new ProcessStartInfo(url)
        {
            UseShellExecute = true
        });
    }

    /// <summary>
    /// The message includes the host's log path, so a failed start or service command can be traced
    /// to its log.
    /// </summary>
    private void ShowError(string title, Exception ex)
    {
        _statusText.Text = title;
        System.Windows.Forms.MessageBox.Show(
            this,
            $"{title}{Environment.NewLine}{Environment.NewLine}{ex.Message}{Environment.NewLine}{Environment.NewLine}Log path: {_webHost.GetLogPath()}",
            "CALDELIA Manager",
            System.Windows.Forms.MessageBoxButtons.OK,
            System.Windows.Forms.MessageBoxIcon.Error);
    }
}
