/*
 * Backs the configuration and service area of the main window. RenderConfig copies an AppConfig
 * into the controls. OnSaveConfigClick reads them back, validates them and saves the result
 * encrypted; OnChangePasswordClick re-encrypts the same data under a new password. Shared state is
 * _config and _configManager, _raidConfig (edited by a dialog and kept only in memory until the
 * next save), StartupPassphrase, and _serviceProcess, the console copy of the service started from
 * here. The handlers that save, edit RAID settings, change the password, or start or stop that
 * process first pass GuardWrite, and the service buttons also follow WriteGuard.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Core.Abstractions;
using Core.Configuration;
using Core.Security;
using Licensing.Access;

namespace Ui;

public partial class MainForm : Form
{
    /// <summary>把 RAID 监控分组放到服务安装区下方（请在所有配置控件创建完后调用）。</summary>
    private void BuildRaidConfigGroup()
    {
        // The group goes just below the lowest control already in the panel, 12 pixels down, with
        // 8 as the floor for an empty panel. For example, children ending at 400 and 520 give a
        // top of 532.
        int top = 8;
        foreach (Control child in _configScrollPanel.Controls)
        {
            top = Math.Max(top, child.Bottom + 12);
        }

        _raidGroup.Text = "RAID 阵列监控（可选）";
        _raidGroup.Location = new Point(12, top);
        _raidGroup.Size = new Size(860, 92);
        _raidGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        _raidSummaryLabel.AutoSize = false;
        _raidSummaryLabel.Location = new Point(16, 26);
        _raidSummaryLabel.Size = new Size(620, 56);
        _raidSummaryLabel.ForeColor = Color.DimGray;

        _raidConfigButton.Text = "配置 RAID 监控…";
        _raidConfigButton.Location = new Point(660, 34);
        _raidConfigButton.Size = new Size(180, 34);
        _raidConfigButton.UseVisualStyleBackColor = true;
        // Only the button click can open the dialog. The summary label is just text and is
        // refreshed from _raidConfig by UpdateRaidSummary.
        _raidConfigButton.Click += OnRaidConfigClick;

        _raidGroup.Controls.Add(_raidSummaryLabel);
        _raidGroup.Controls.Add(_raidConfigButton);
        _configScrollPanel.Controls.Add(_raidGroup);
    }

    private void OnRaidConfigClick(object? sender, EventArgs e)
    {
        // Editing RAID settings is a write, so under a read-only licence the dialog never opens.
        if (!GuardWrite()) return;

        using RaidMonitorDialog dialog = new RaidMonitorDialog(_raidConfig);
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // The dialog result replaces _raidConfig in memory only. OnSaveConfigClick passes
            // _raidConfig into the AppConfig it saves, so the change is lost on reload unless the
            // user saves.
            _raidConfig = dialog.Result;
            UpdateRaidSummary();
            SetConfigMessage("RAID 监控设置已更新，请点击「保存配置（加密）」后生效。", false);
        }
    }

    private void UpdateRaidSummary()
    {
        // A null _raidConfig (from a config without a RaidMonitor section) is shown the same as a
        // disabled one.
        if (_raidConfig is null || !_raidConfig.Enabled)
        {
            _raidSummaryLabel.Text =
                "未启用。RAID 阵列健康监控为可选功能，启用后将定期检测阵列状态，发现降级（如 RAID5 掉一块盘）或失效时推送钉钉告警。点击右侧按钮进行配置。";
            return;
        }

        // Seconds are shown as hours with at most one decimal through the "0.#" format. For
        // example, 7200 shows as 2, 5400 as 1.5, and 3000 (0.833…) as 0.8.
        double hours = _raidConfig.PollingIntervalSeconds / 3600.0;
        // A blank tool path is displayed as auto-detection. The stored value stays blank.
        string tool = string.IsNullOrWhiteSpace(_raidConfig.ToolPath) ? "自动探测" : _raidConfig.ToolPath!;
        _raidSummaryLabel.Text =
            $"已启用。\r\n品牌：{RaidMonitorDialog.DescribeProvider(_raidConfig.Provider)}　|　" +
            $"检测间隔：约 {hours:0.#} 小时　|　工具：{tool}";
    }

    private void OpenServicesManager()
    {
        try
        {
            // UseShellExecute is needed because services.msc is a console snap-in opened through
            // the shell, not an executable.
            Process.Start(new ProcessStartInfo { FileName = "services.msc", UseShellExecute = true });
        }
        catch (Exception ex)
        {
            SetServiceMessage("无法打开系统服务列表：" + ex.Message, true);
        }
    }

    private void RefreshServiceStatus()
    {
        try
        {
            // QueryStatus supplies name, display name, install state, running flag and state text.
            // Any exception drops to the catch block, which shows an unknown state.
            ServiceStatusInfo status = _serviceInstaller.QueryStatus();
            string serviceName = string.IsNullOrEmpty(status.ServiceName) ? "（未知）" : status.ServiceName;
            string displayName = string.IsNullOrEmpty(status.DisplayName) ? serviceName : status.DisplayName;
            string installedText = status.Installed ? "已安装" : "未安装";
            _serviceStatusLabel.Text = $"服务名称：{serviceName}    显示名称：{displayName}    安装状态：{installedText}    运行状态：{status.StateText}";
            // Colour encodes three states: green when running, orange when installed but not
            // running, gray when not installed.
            _serviceStatusLabel.ForeColor = status.Running
                ? Color.ForestGreen
                : status.Installed ? Color.DarkOrange : Color.DimGray;
            // The hint appears only for an installed service, because the display name is what the
            // system list sorts by.
            _serviceStatusHintLabel.Text = status.Installed
                ? "提示：系统「服务」列表按「显示名称」排序，请按「" + displayName + "」查找；若已打开请按 F5 刷新。"
                : string.Empty;
            UpdateServicePassphraseWarning(status.Installed);
            UpdateServiceButtons(status);
        }
        catch
        {
            _serviceStatusLabel.Text = "服务状态：未知（查询失败）";
            _serviceStatusLabel.ForeColor = Color.DimGray;
            _serviceStatusHintLabel.Text = string.Empty;
            _servicePassphraseWarningLabel.Text = string.Empty;
            // When the query fails, all four buttons simply follow write permission, whatever the
            // real install state, so the user can still try to install, uninstall, start or stop.
            bool readOnly = WriteGuard.IsWriteAllowed(_licenseStatus);
            _installButton.Enabled = readOnly;
            _uninstallButton.Enabled = readOnly;
            _startButton.Enabled = readOnly;
            _stopButton.Enabled = readOnly;
        }
    }

    /// <summary>
    /// 已安装服务但缺少服务启动口令时显示警告：服务会以无密钥空转（既读不到配置也发钉钉）。
    /// </summary>
    private void UpdateServicePassphraseWarning(bool installed)
    {
        string path = UiCompositionRoot.ResolveServicePassphrasePath();
        // The warning needs both conditions: a service that is installed, and no passphrase file
        // at the resolved path. Without an installed service the label is cleared.
        bool missing = installed && !File.Exists(path);
        _servicePassphraseWarningLabel.Text = missing
            ? "⚠ 已安装服务，但未找到服务启动口令：服务将以最小配置空转，无法监控/同步。\r\n请点「卸载服务」后重新「安装服务」以写入解密口令（需先登录管理端）。"
            : string.Empty;
    }

    private void UpdateServiceButtons(ServiceStatusInfo status)
    {
        // A read-only licence disables every service button before the state is looked at.
        if (!WriteGuard.IsWriteAllowed(_licenseStatus))
        {
            _installButton.Enabled = false;
            _uninstallButton.Enabled = false;
            _startButton.Enabled = false;
            _stopButton.Enabled = false;
            return;
        }

        // A service that is still starting or stopping blocks both start and stop. That case is
        // detected only by these exact state texts, so the comparison must match whatever
        // QueryStatus returns.
        bool transitioning = status.StateText is "正在启动" or "正在停止";
        // Install and uninstall are mutually exclusive on the installed flag. For example, a
        // service that is installed and stopped enables uninstall and start, but not install or
        // stop.
        _installButton.Enabled = !status.Installed;
        _uninstallButton.Enabled = status.Installed;
        _startButton.Enabled = status.Installed && !status.Running && !transitioning;
        _stopButton.Enabled = status.Installed && status.Running && !transitioning;
    }

    private void LoadWindowIcon()
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
            if (File.Exists(path))
            {
                // The bytes are read into memory first, so the icon is built from a stream and not
                // from an open handle on the file.
                Icon = new Icon(new MemoryStream(File.ReadAllBytes(path)));
            }
        }
        catch
        {
            // 没有图标不影响启动
        }
    }

    private void LoadBrandLogo()
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png");
            if (File.Exists(path))
            {
                // Same pattern as the icon. The image is created from an in-memory copy of
                // logo.png, and a missing file just leaves the picture box empty.
                _logoPictureBox.Image = Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
            }
        }
        catch
        {
            // 没有 logo 不影响启动
        }
    }

    private void OnRunServiceProcessClick(object? sender, EventArgs e)
    {
        if (!GuardWrite()) return;

        // A second click while the child process is still alive only repaints the status. It never
        // starts a second copy.
        if (_serviceProcess is not null && !_serviceProcess.HasExited)
        {
            SetRunStatus("运行中", true);
            return;
        }

        // Resolution returns null only when none of the candidate paths exists. Nothing is started
        // in that case.
        string? serviceExe = ResolveServiceExecutablePath();
        if (serviceExe is null)
        {
            MessageBox.Show(this, "未找到 Service.exe。请先生成 Service 项目，或确认它与管理端位于同一目录。", "无法运行", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = serviceExe,
                WorkingDirectory = Path.GetDirectoryName(serviceExe),
                UseShellExecute = false,
                CreateNoWindow = false
            };
            // 用当前管理端实际使用的配置/数据库路径
            psi.Environment["DBM_CONFIG_PATH"] = UiCompositionRoot.ResolveConfigFilePath();
            // These environment variables point the child at the same config file and database the
            // UI is using, so both work on the same data.
            psi.Environment["DBM_DB_PATH"] = UiCompositionRoot.ResolveDatabasePath();
            // The passphrase variable is set only when the UI holds a non-empty startup
            // passphrase. Otherwise the child starts without one.
            if (!string.IsNullOrEmpty(StartupPassphrase))
            {
                psi.Environment["DBM_STARTUP_PASSPHRASE"] = StartupPassphrase;
            }

            // Process.Start can return null. Then no Exited handler is attached, yet the status
            // still reads running.
            _serviceProcess = Process.Start(psi);
            if (_serviceProcess is not null)
            {
                // EnableRaisingEvents is needed for Exited to fire. The handler puts the status
                // back to not running however the process ends.
                _serviceProcess.EnableRaisingEvents = true;
                _serviceProcess.Exited += OnServiceProcessExited;
            }

            SetRunStatus("运行中", true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "启动失败：" + ex.Message, "无法运行", MessageBoxButtons.OK, MessageBoxIcon.Error);
            SetRunStatus("未运行", false);
        }
    }

    private void OnStopServiceProcessClick(object? sender, EventArgs e)
    {
        if (!GuardWrite()) return;

        if (_serviceProcess is null || _serviceProcess.HasExited)
        {
            SetRunStatus("未运行", false);
            return;
        }

        try
        {
            // Kill with entireProcessTree also ends any processes the service spawned. WaitForExit
            // gives it up to 5000 ms, and the status turns to not running even if that wait times
            // out.
            _serviceProcess.Kill(entireProcessTree: true);
            _serviceProcess.WaitForExit(5000);
        }
        catch (Exception ex)
        {
            // On a failed kill the status is left as it was, because the process may still be
            // alive.
            MessageBox.Show(this, "停止失败：" + ex.Message, "无法停止", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        SetRunStatus("未运行", false);
    }

    private void OnServiceProcessExited(object? sender, EventArgs e)
    {
        // Exited can fire after the form is closed. Touching controls then would throw, so the
        // handler stops here.
        if (IsDisposed)
        {
            return;
        }

        try
        {
            // Exited is raised off the UI thread, so the status update is marshalled through
            // BeginInvoke when needed. A stop click and this event can both set not running, which
            // is harmless because SetRunStatus only overwrites.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetRunStatus("未运行", false)));
            }
            else
            {
                SetRunStatus("未运行", false);
            }
        }
        catch
        {
            // 窗体已释放或句柄无效时忽略
        }
    }

    private void SetRunStatus(string text, bool running)
    {
        _runStatusLabel.Text = text;
        _runStatusLabel.ForeColor = running ? Color.ForestGreen : Color.Gray;
        // The run and stop buttons are always opposite to each other, driven only by the running
        // flag passed in, not by checking the process.
        _runButton.Enabled = !running;
        _stopRunButton.Enabled = running;
    }

    private void StopServiceProcessSilently()
    {
        try
        {
            // This method only kills; it does not wait for the process to exit and does not update
            // any labels.
            if (_serviceProcess is not null && !_serviceProcess.HasExited)
            {
                _serviceProcess.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // 管理端关闭时忽略
        }
    }

    /// <summary>
    /// The first existing path in the list wins. Files next to the UI are checked first,
    /// DataBackupMonitor.exe before Service.exe, and after them the matching build output.
    /// </summary>
    private static string? ResolveServiceExecutablePath()
    {
        string baseDir = AppContext.BaseDirectory;
        var candidates = new List<string>
        {
            Path.Combine(baseDir, "DataBackupMonitor.exe"),
            Path.Combine(baseDir, "Service.exe") // 兼容旧版本构建产物
        };

        // 仓库根目录下的 Service 构建输出（管理端运行在 Ui\bin 时）
        string repoServiceBin = baseDir
            .Replace("\\Ui\\bin\\", "\\Service\\bin\\")
            .Replace("net8.0-windows", "net8.0");
        candidates.Add(Path.Combine(repoServiceBin, "DataBackupMonitor.exe"));
        candidates.Add(Path.Combine(repoServiceBin, "Service.exe"));

        return candidates.FirstOrDefault(File.Exists);
    }

    private void RenderConfig(AppConfig config)
    {
        // The RAID setting is taken from the loaded config, so any unsaved dialog edits are
        // dropped when the config is rendered again.
        _raidConfig = config.RaidMonitor;
        UpdateRaidSummary();

        _sourceDirText.Text = config.FileSync.SourceDir;
        _backupServerDirText.Text = config.FileSync.BackupServerDir;
        // Each numeric value goes through Clamp, because NumericUpDown.Value throws
        // ArgumentOutOfRangeException for values outside Minimum..Maximum.
        _pollingIntervalNumeric.Value = Clamp(config.FileSync.PollingIntervalSeconds, _pollingIntervalNumeric);
        _reconcileIntervalNumeric.Value = Clamp(config.FileSync.ReconcileIntervalSeconds, _reconcileIntervalNumeric);
        _enableFsWatchCheck.Checked = config.FileSync.EnableFileSystemWatch;
        _fileSyncBaiduDirText.Text = config.FileSync.BaiduTargetDir;
        _reconcileWindowStartText.Text = config.FileSync.ReconcileWindowStart;
        _reconcileWindowEndText.Text = config.FileSync.ReconcileWindowEnd;
        // Semicolons and commas are both turned into line breaks, so a stored "*.tmp;*.bak,~*"
        // shows as three lines. NormalizeExcludeGlobs converts the text back on save.
        _excludeGlobsText.Text = (config.FileSync.ExcludeGlobs ?? string.Empty).Replace(";", Environment.NewLine).Replace(",", Environment.NewLine);
        _stabilitySecondsNumeric.Value = Clamp(config.FileSync.StabilitySeconds, _stabilitySecondsNumeric);

        _accessTokenText.Text = config.BaiduPan.AccessToken;
        _refreshTokenText.Text = config.BaiduPan.RefreshToken;
        _appKeyText.Text = config.BaiduPan.AppKey;
        _secretKeyText.Text = config.BaiduPan.SecretKey;

        _webhookUrlText.Text = config.DingTalk.WebhookUrl;
        _dingSecretText.Text = config.DingTalk.Secret;
        _maxRetriesNumeric.Value = Clamp(config.DingTalk.MaxRetries, _maxRetriesNumeric);
        _suppressWindowNumeric.Value = Clamp(config.DingTalk.SuppressWindowSeconds, _suppressWindowNumeric);

        _localRetentionNumeric.Value = Clamp(config.Retention.LocalBackupRetentionDays, _localRetentionNumeric);
        _logRetentionNumeric.Value = Clamp(config.Retention.LogRetentionDays, _logRetentionNumeric);

        _maxAttemptsNumeric.Value = Clamp(config.Auth.MaxAttempts, _maxAttemptsNumeric);
        _deleteAfterUploadCheck.Checked = config.Retention.DeleteLocalAfterUpload;

        // Both grids are cleared before refilling, so rendering twice never duplicates rows.
        _mirrorGrid.Rows.Clear();
        foreach (MirrorTarget target in config.MirrorTargets)
        {
            _mirrorGrid.Rows.Add(
                target.Name,
                target.ConnectionString,
                target.PollingIntervalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                target.MonitoredDatabases
            );
        }

        _jobsGrid.Rows.Clear();
        foreach (BackupJob job in config.BackupJobs)
        {
            // The values must be added in the grid's column order. The boolean flags become the
            // literal texts 是/否, which TryCollectBackupJobs compares against when saving.
            _jobsGrid.Rows.Add(
                job.Name,
                job.ConnectionString,
                job.Database,
                job.Schedule,
                job.LocalDir,
                job.MaxUploadRetries.ToString(System.Globalization.CultureInfo.InvariantCulture),
                job.BaiduTargetDir,
                job.EnableDifferential ? "是" : "否",
                job.FullBackupDayOfMonth.ToString(System.Globalization.CultureInfo.InvariantCulture),
                job.UseMonthlyFolders ? "是" : "否"
            );
        }
    }

    private static decimal Clamp(int value, NumericUpDown control)
    {
        // For example, with Minimum 1 and Maximum 3600, a stored 0 shows as 1, 9999 shows as 3600,
        // and 60 is kept.
        if (value < control.Minimum)
        {
            return control.Minimum;
        }

        return value > control.Maximum ? control.Maximum : value;
    }

    private void OnSaveConfigClick(object? sender, EventArgs e)
    {
        if (!GuardWrite()) return;

        try
        {
            // Source directory is the only required text field. Every other text box may be saved
            // blank.
            string sourceDir = _sourceDirText.Text.Trim();
            if (string.IsNullOrWhiteSpace(sourceDir))
            {
                SetConfigMessage("源目录（SourceDir）为必填项。", true);
                return;
            }

            var fileSync = new FileSyncConfig(
                SourceDir: sourceDir,
                BackupServerDir: _backupServerDirText.Text.Trim(),
                PollingIntervalSeconds: (int)_pollingIntervalNumeric.Value,
                EnableFileSystemWatch: _enableFsWatchCheck.Checked,
                BaiduTargetDir: _fileSyncBaiduDirText.Text.Trim(),
                ReconcileIntervalSeconds: (int)_reconcileIntervalNumeric.Value,
                ReconcileWindowStart: _reconcileWindowStartText.Text.Trim(),
                ReconcileWindowEnd: _reconcileWindowEndText.Text.Trim(),
                ExcludeGlobs: NormalizeExcludeGlobs(_excludeGlobsText.Text),
                StabilitySeconds: (int)_stabilitySecondsNumeric.Value);

            var baiduPan = new BaiduPanConfig(
                AccessToken: _accessTokenText.Text.Trim(),
                RefreshToken: _refreshTokenText.Text.Trim(),
                AppKey: _appKeyText.Text.Trim(),
                SecretKey: _secretKeyText.Text.Trim());

            var dingTalk = new DingTalkConfig(
                WebhookUrl: _webhookUrlText.Text.Trim(),
                Secret: _dingSecretText.Text.Trim(),
                MaxRetries: (int)_maxRetriesNumeric.Value,
                SuppressWindowSeconds: (int)_suppressWindowNumeric.Value);

            var retention = new RetentionConfig(
                LocalBackupRetentionDays: (int)_localRetentionNumeric.Value,
                LogRetentionDays: (int)_logRetentionNumeric.Value,
                DeleteLocalAfterUpload: _deleteAfterUploadCheck.Checked);

            var auth = new AuthConfig(
                PasswordHash: _config.Auth.PasswordHash,
                MaxAttempts: (int)_maxAttemptsNumeric.Value);

            // Grid validation runs after all other sections are built and stops at the first bad
            // row. Nothing is saved when it fails.
            if (!TryCollectMirrorTargets(out var mirrorTargets, out string mirrorError))
            {
                SetConfigMessage(mirrorError, true);
                return;
            }

            if (!TryCollectBackupJobs(out var backupJobs, out string jobsError))
            {
                SetConfigMessage(jobsError, true);
                return;
            }

            // The merged config includes _raidConfig as the RAID dialog last left it. This is the
            // only point where those edits reach storage.
            var merged = new AppConfig(
                auth,
                mirrorTargets,
                backupJobs,
                fileSync,
                baiduPan,
                dingTalk,
                retention,
                _raidConfig);

            // The config is saved first, then the auth descriptor. _config is replaced only after
            // both calls return, so if either throws, the in-memory config stays the old one.
            _configManager.Save(merged);
            _descriptorStore.Save(merged.Auth);
            _config = merged;
            SetConfigMessage("配置已加密保存。", false);
        }
        catch (Exception ex)
        {
            SetConfigMessage("保存失败：" + ex.Message, true);
        }
    }

    private bool TryCollectMirrorTargets(out List<MirrorTarget> targets, out string error)
    {
        targets = [];
        error = string.Empty;
        foreach (DataGridViewRow row in _mirrorGrid.Rows)
        {
            // IsNewRow marks the grid's empty placeholder row for new entries, so it is always
            // skipped.
            if (row.IsNewRow)
            {
                continue;
            }

            string name = GetCell(row, _mirrorNameColumn.Index);
            string conn = GetCell(row, _mirrorConnColumn.Index);
            string pollingRaw = GetCell(row, _mirrorPollColumn.Index);
            string dbs = GetCell(row, _mirrorDbsColumn.Index);

            // A row counts as empty when name, connection string and polling are all blank. The
            // database list is not checked, so a row that fills only that column is silently
            // dropped.
            if (string.IsNullOrWhiteSpace(name) &&
                string.IsNullOrWhiteSpace(conn) &&
                string.IsNullOrWhiteSpace(pollingRaw))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                error = "镜像目标存在未命名的行（Name 为空）。";
                return false;
            }

            // A blank polling cell parses as 0 and is accepted. Text or negative numbers reject
            // the whole save.
            if (!TryParseNonNegativeInt(pollingRaw, out int polling))
            {
                error = $"镜像目标「{name}」的轮询间隔(秒)必须是非负整数。";
                return false;
            }

            // Connection string and database list are stored as typed, with no validation beyond
            // trimming.
            targets.Add(new MirrorTarget(name, conn, polling, dbs));
        }

        return true;
    }

    private bool TryCollectBackupJobs(out List<BackupJob> jobs, out string error)
    {
        jobs = [];
        error = string.Empty;
        foreach (DataGridViewRow row in _jobsGrid.Rows)
        {
            if (row.IsNewRow)
            {
                continue;
            }

            string name = GetCell(row, _jobNameColumn.Index);
            string conn = GetCell(row, _jobConnColumn.Index);
            string database = GetCell(row, _jobDatabaseColumn.Index);
            string schedule = GetCell(row, _jobScheduleColumn.Index);
            string localDir = GetCell(row, _jobLocalDirColumn.Index);
            string retriesRaw = GetCell(row, _jobMaxRetriesColumn.Index);
            string baidu = GetCell(row, _jobBaiduDirColumn.Index);

            // The blank-row check covers the seven text columns only. A row that differs just in
            // the differential, full-day or monthly-folder columns is still skipped.
            if (string.IsNullOrWhiteSpace(name) &&
                string.IsNullOrWhiteSpace(conn) &&
                string.IsNullOrWhiteSpace(database) &&
                string.IsNullOrWhiteSpace(schedule) &&
                string.IsNullOrWhiteSpace(localDir) &&
                string.IsNullOrWhiteSpace(retriesRaw) &&
                string.IsNullOrWhiteSpace(baidu))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                error = "备份任务存在未命名的行（Name 为空）。";
                return false;
            }

            if (!TryParseNonNegativeInt(retriesRaw, out int retries))
            {
                error = $"备份任务「{name}」的上传重试次数(MaxUploadRetries)必须是非负整数。";
                return false;
            }

            jobs.Add(new BackupJob(
                Name: name,
                ConnectionString: conn,
                Database: database,
                Schedule: schedule,
                LocalDir: localDir,
                MaxUploadRetries: retries,
                BaiduTargetDir: baidu,
                EnableDifferential: string.Equals(GetCell(row, _jobDiffColumn.Index), "是", StringComparison.Ordinal),
                FullBackupDayOfMonth: ParseDayOrDefault(GetCell(row, _jobFullDayColumn.Index)),
                UseMonthlyFolders: string.Equals(GetCell(row, _jobMonthlyColumn.Index), "是", StringComparison.Ordinal)
            ));
        }

        return true;
    }

    private static string GetCell(DataGridViewRow row, int columnIndex)
    {
        // A cell with a null value, such as one never edited, reads as an empty string, and every
        // other value is trimmed.
        return row.Cells[columnIndex].Value?.ToString()?.Trim() ?? string.Empty;
    }

    private static bool TryParseNonNegativeInt(string raw, out int value)
    {
        // Empty or whitespace input counts as valid and yields 0. This is how blank grid cells
        // become zero values.
        if (string.IsNullOrWhiteSpace(raw))
        {
            value = 0;
            return true;
        }

        // Invariant culture with NumberStyles.Integer accepts " 12 " and "+3", but rejects
        // "1,000", "1.5" and any negative number such as "-5".
        return int.TryParse(raw.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value) && value >= 0;
    }

    private void OnReloadConfigClick(object? sender, EventArgs e)
    {
        // Reload skips GuardWrite, so it also works under a read-only licence. If Load throws,
        // both _config and the form keep their current contents.
        try
        {
            _config = _configManager.Load();
            RenderConfig(_config);
            SetConfigMessage("已重新加载配置。", false);
        }
        catch (Exception ex)
        {
            SetConfigMessage("重新加载失败：" + ex.Message, true);
        }
    }

    private void OnChangePasswordClick(object? sender, EventArgs e)
    {
        if (!GuardWrite()) return;

        // Both dependencies are optional members. Without either, a new hash cannot be made or a
        // manager for the new password cannot be built.
        if (PasswordHasher is null || ConfigManagerFactory is null)
        {
            SetConfigMessage("修改密码功能不可用（缺少必要依赖）。", true);
            return;
        }

        using (var dialog = new ChangePasswordDialog())
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            // The current password is checked against the stored hash before anything is written,
            // so a wrong entry changes nothing.
            if (!PasswordHasher.Verify(dialog.CurrentPassword, _config.Auth.PasswordHash))
            {
                SetConfigMessage("当前密码不正确，修改未生效。", true);
                return;
            }

            try
            {
                string newPassword = dialog.NewPassword;
                var newAuth = new AuthConfig(PasswordHasher.Hash(newPassword), _config.Auth.MaxAttempts);
                // The with-expression keeps every section except Auth. MaxAttempts comes from the
                // loaded config, not from the numeric control.
                var newConfig = _config with { Auth = newAuth };

                // A new manager keyed by the new password writes the re-encrypted config. The old
                // _configManager stays in use until all saves succeed.
                IConfigManager newManager = ConfigManagerFactory(newPassword);
                newManager.Save(newConfig);
                _descriptorStore.Save(newAuth);
                // The licensing config is encrypted with the password too; when one exists it is
                // re-saved under the new password so its address and licence key stay readable.
                if (!string.IsNullOrEmpty(StartupPassphrase) && LicensingConfigStore?.Load(StartupPassphrase!) is { } licensing)
                {
                    LicensingConfigStore.Save(licensing, newPassword);
                }

                // Config, manager and passphrase are swapped together only after config,
                // descriptor and licensing saves succeed. Later saves then use the new key.
                _config = newConfig;
                _configManager = newManager;
                StartupPassphrase = newPassword;

                // 同步最小配置文件里的登录口令，供 Windows 服务在无人登录时读到
                bool servicePassphraseSynced = false;
                string passphrasePath = UiCompositionRoot.ResolveServicePassphrasePath();
                // The service passphrase file is rewritten only if it already exists. When it is
                // missing, nothing is written here, and a later service install is expected to
                // write it.
                if (File.Exists(passphrasePath))
                {
                    try
                    {
                        ServicePassphraseProtector.Save(passphrasePath, newPassword);
                        servicePassphraseSynced = true;
                    }
                    catch
                    {
                        // A failed passphrase update only warns. The password change itself stays
                        // in effect, and the success message below still reports it.
                        MessageBox.Show(
                            this,
                            "登录密码已修改，但更新服务启动口令失败。请重新「安装服务」以刷新口令，否则服务将无法解密新配置而空转。",
                            "提示",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                }

                SetConfigMessage(
                    servicePassphraseSynced
                        ? "登录密码已修改，已用新密码重新加密配置，并同步更新了 Windows 服务的启动口令。下次启动请用新密码登录。"
                        : "登录密码已修改，并已用新密码重新加密配置。下次启动请用新密码登录。",
                    false);

                MessageBox.Show(
                    this,
                    "登录密码已修改。\r\n\r\n• 本机若已安装 Windows 服务："
                    + (servicePassphraseSynced
                        ? "已自动同步更新其启动口令，无需额外操作。"
                        : "尚未写入服务口令，安装服务时会用新密码写入。")
                    + "\r\n• 其它机器若也装了本服务：请在该机器上重新「安装服务」以刷新口令，否则服务将无法解密新配置、只能空转。",
                    "登录密码已修改",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                // Refreshing the status also re-runs the passphrase check, so the warning label
                // reflects the file state after the change.
                RefreshServiceStatus();
            }
            catch (Exception ex)
            {
                SetConfigMessage("修改密码失败：" + ex.Message, true);
            }
        }
    }

    private void OnBrowseSourceDir(object? sender, EventArgs e)
    {
        BrowseFolderInto(_sourceDirText);
    }

    private void OnBrowseBackupServerDir(object? sender, EventArgs e)
    {
        BrowseFolderInto(_backupServerDirText);
    }

    private void OnBaiduHelpLinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
    {
        // 百度网盘开放平台（创建应用以获得 AppKey / SecretKey）
        OpenUrl("https://pan.baidu.com/union/home");
    }

    private void OnBaiduTokenLinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
    {
        // Token retrieval needs the AppKey as the OAuth client id, so without it no browser page
        // is opened.
        string appKey = _appKeyText.Text.Trim();
        if (string.IsNullOrEmpty(appKey))
        {
            MessageBox.Show(
                this,
                "请先填写 AppKey 再获取 Token。AppKey 在百度网盘开放平台创建应用后获得（点①）。",
                "需要 AppKey",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // 百度授权端点。授权（拿 code）可在浏览器完成；换取 access_token 需要 SecretKey。
        string authorizeUrl =
            "https://openapi.baidu.com/oauth/2.0/authorize" +
            "?response_type=code" +
            $"&client_id={Uri.EscapeDataString(appKey)}" +
            "&redirect_uri=oob" +
            "&scope=basic,netdisk" +
            "&display=page";

        MessageBox.Show(
            this,
            "将打开百度授权页：\n" +
            "1) 登录并同意授权后，页面会显示一个 code（授权码）。\n" +
            "2) 用该 code 加上 SecretKey 调用 token 接口，即可换取 AccessToken 与 RefreshToken。\n" +
            "（token 接口：https://openapi.baidu.com/oauth/2.0/token，grant_type=authorization_code）",
            "OAuth 授权说明",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);

        OpenUrl(authorizeUrl);
    }
}
