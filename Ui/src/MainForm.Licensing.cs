/*
 * Wires the main window's licensing and update behavior. It builds the right-anchored brand
 * buttons and a top-docked status banner, and reads licensing settings from a config store
 * unlocked with the startup passphrase. When those settings change, it rebuilds the license gate
 * and update service from factories. Every license result, whether from startup, registration or
 * the background recheck, ends in ApplyLicenseStatus, which sets the shared _licenseStatus field
 * (later read by GuardWrite), the banner, the register button and the enabled state of the write
 * controls. Update checks go through a prompt policy to an optional or mandatory dialog, whose
 * download callback stages the external updater in a temp folder and launches it with the package
 * path, install directory and this process id before the application exits.
 */
using System.Diagnostics;
using Licensing.Models;

namespace Ui;

public partial class MainForm : Form
{
    /// <summary>
    /// Each button is anchored top-right, so its fixed x position (408, 500, 636, 724, 812) keeps
    /// the same distance from the right edge when the form is resized. The register button is wider
    /// (128 px) and bold red so it stands out once ApplyLicenseStatus or ShowRegistrationEntry
    /// makes it visible.
    /// </summary>
    private void BuildBrandTopButtons()
    {
        _checkUpdateButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _checkUpdateButton.Location = new Point(636, 15);
        _checkUpdateButton.Size = new Size(84, 30);
        _checkUpdateButton.Text = "检查更新";
        _checkUpdateButton.UseVisualStyleBackColor = true;
        _checkUpdateButton.Click += OnCheckUpdateClick;

        _helpButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _helpButton.Location = new Point(724, 15);
        _helpButton.Size = new Size(84, 30);
        _helpButton.Text = "帮助";
        _helpButton.UseVisualStyleBackColor = true;
        _helpButton.Click += OnHelpClick;

        _aboutButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _aboutButton.Location = new Point(812, 15);
        _aboutButton.Size = new Size(84, 30);
        _aboutButton.Text = "关于";
        _aboutButton.UseVisualStyleBackColor = true;
        _aboutButton.Click += OnAboutClick;

        _licensingSettingsButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _licensingSettingsButton.Location = new Point(408, 15);
        _licensingSettingsButton.Size = new Size(84, 30);
        _licensingSettingsButton.Text = "授权设置";
        _licensingSettingsButton.UseVisualStyleBackColor = true;
        _licensingSettingsButton.Click += OnLicensingSettingsClick;

        _registerButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _registerButton.Location = new Point(500, 15);
        _registerButton.Size = new Size(128, 30);
        _registerButton.Text = "软件注册";
        _registerButton.ForeColor = Color.Firebrick;
        _registerButton.Font = new Font(Font, FontStyle.Bold);
        _registerButton.UseVisualStyleBackColor = true;
        _registerButton.Visible = false; // 默认隐藏，未授权时显示
        _registerButton.Click += OnRegisterClick;

        _brandPanel.Controls.Add(_checkUpdateButton);
        _brandPanel.Controls.Add(_helpButton);
        _brandPanel.Controls.Add(_aboutButton);
        _brandPanel.Controls.Add(_licensingSettingsButton);
        _brandPanel.Controls.Add(_registerButton);
    }

    // ----- 授权横幅与只读闸门 -----

    private void BuildLicenseBanner()
    {
        // The banner stays hidden until ShowBanner is called for a Grace or Unlicensed status; a
        // Licensed status hides it again.
        _licenseBannerPanel.Dock = DockStyle.Top;
        _licenseBannerPanel.Height = 30;
        _licenseBannerPanel.Padding = new Padding(12, 4, 12, 4);
        _licenseBannerPanel.Visible = false;

        _licenseBannerLabel.Dock = DockStyle.Fill;
        _licenseBannerLabel.TextAlign = ContentAlignment.MiddleLeft;
        _licenseBannerLabel.AutoEllipsis = true;
        _licenseBannerLabel.Font = new Font(Font, FontStyle.Bold);

        _licenseBannerPanel.Controls.Add(_licenseBannerLabel);

        Controls.Add(_licenseBannerPanel);
        // Controls.Add appends the banner at the end of the collection. Moving it to index 1
        // changes its z-order, which WinForms also uses to order docked controls, so where the
        // banner lands among the top-docked controls depends on which control holds index 0.
        Controls.SetChildIndex(_licenseBannerPanel, 1);
    }

    /// <summary>
    /// The default base address and product code are used when there is no store or passphrase,
    /// when Load throws (the exception is swallowed), or when a config field is blank. Each field
    /// falls back on its own, so a saved URL can be combined with the default product code.
    /// </summary>
    private void OnHelpClick(object? sender, EventArgs e)
    {
        var baseUrl = "https://licensing.vendor.example";
        var productCode = "DBM";
        try
        {
            if (LicensingConfigStore is not null && !string.IsNullOrEmpty(StartupPassphrase))
            {
                // A null result from Load means nothing is saved yet, so CreateDefault supplies
                // the values instead.
                var config = LicensingConfigStore.Load(StartupPassphrase!) ?? LicensingConfigStore.CreateDefault();
                if (!string.IsNullOrWhiteSpace(config.ApiBaseUrl)) baseUrl = config.ApiBaseUrl;
                if (!string.IsNullOrWhiteSpace(config.ProductCode)) productCode = config.ProductCode;
            }
        }
        catch (Exception) { }

        // A trailing slash on the base is dropped and the code is escaped before joining. For
        // example, a base ending in "/" with code "A B" becomes base + "/product/A%20B".
        var url = baseUrl.TrimEnd('/') + "/product/" + Uri.EscapeDataString(productCode);
        OpenUrl(url);
    }

    /// <summary>
    /// Picks the first handler available, in order: an external RegistrationRequested callback,
    /// then the built-in dialog when a license gate exists, then a notice that registration is
    /// unavailable.
    /// </summary>
    private void OnRegisterClick(object? sender, EventArgs e)
    {
        if (RegistrationRequested is not null)
        {
            RegistrationRequested();
            return;
        }

        if (LicenseGate is not null)
        {
            // The task is discarded, so the click handler returns at once while the dialog loop
            // keeps running on the UI thread.
            _ = OpenRegistrationDialogAsync();
            return;
        }

        MessageBox.Show(this, "软件注册功能将在后续版本提供。", "软件注册", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Shows one registration dialog, prefilled from the saved config, and keeps re-showing that
    /// same instance after every failure until registration succeeds or the user closes it with
    /// anything other than OK. On each OK it first saves the server address and rebuilds the gate,
    /// so the registration request goes to the address the user just entered.
    /// </summary>
    private async Task OpenRegistrationDialogAsync()
    {
        if (LicenseGate is null) return;

        string? configUrl = null;
        string? configKey = null;

        if (LicensingConfigStore is not null && !string.IsNullOrEmpty(StartupPassphrase))
        {
            try
            {
                var cfg = LicensingConfigStore.Load(StartupPassphrase!)
                          ?? LicensingConfigStore.CreateDefault();
                configUrl = cfg.ApiBaseUrl;
                configKey = cfg.LicenseKey;
            }
            catch (Exception)
            {
                // Config load failed, proceed with defaults
            }
        }

        using var dialog = new RegisterLicenseDialog(configUrl, configKey);
        // Each failure path ends in continue, which returns here and reopens the dialog with an
        // error message; only a non-OK result or success leaves the loop.
        while (dialog.ShowDialog(this) == DialogResult.OK)
        {
            var key = dialog.LicenseKey;
            var baseUrl = dialog.ApiBaseUrl;

            // Save server address to config store and rebuild gate
            if (LicensingConfigStore is not null && !string.IsNullOrEmpty(StartupPassphrase)
                && LicenseGateFactory is not null)
            {
                try
                {
                    var cfg = LicensingConfigStore.Load(StartupPassphrase!)
                              ?? LicensingConfigStore.CreateDefault();
                    // The with expression copies the loaded record and replaces only ApiBaseUrl.
                    // The license key from the dialog is not stored here; it goes straight to
                    // RegisterAsync.
                    var updated = cfg with { ApiBaseUrl = baseUrl };
                    LicensingConfigStore.Save(updated, StartupPassphrase!);

                    (LicenseGate as IDisposable)?.Dispose();
                    // The old gate is disposed before it is replaced, and the update service is
                    // rebuilt with it, so both use the new server address.
                    LicenseGate = LicenseGateFactory(StartupPassphrase!);
                    if (UpdateServiceFactory is not null)
                    {
                        UpdateService = UpdateServiceFactory(StartupPassphrase!);
                    }
                }
                catch (Exception ex)
                {
                    dialog.ShowError("保存服务地址失败：" + ex.Message);
                    // If saving or rebuilding fails, the registration attempt is skipped for this
                    // round.
                    continue;
                }
            }

            LicenseStatus result;
            try
            {
                // This reads LicenseGate again after the possible rebuild above, so the new gate
                // performs the registration.
                result = await LicenseGate.RegisterAsync(key, CancellationToken.None);
            }
            catch (Exception ex)
            {
                dialog.ShowError("注册失败：" + ex.Message);
                continue;
            }

            // Any status other than Unlicensed, including Grace, counts as a successful
            // registration.
            if (result.Kind != LicenseStatusKind.Unlicensed)
            {
                // UpdateLicenseStatus hides the register button and banner and re-enables the
                // write controls before the success message is shown.
                UpdateLicenseStatus(result);
                RefreshBrandingAsync();
                MessageBox.Show(this, "软件注册成功，已恢复完整功能。", "软件注册", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // When the server gives no reason, a fixed "invalid license code" message is shown
            // instead.
            dialog.ShowError(string.IsNullOrWhiteSpace(result.Reason)
                ? "注册失败：授权码无效。"
                : "注册失败：" + result.Reason);
        }
    }

    /// <summary>
    /// This is an async void event handler; RunUpdateCheckAsync catches failures of the update
    /// check itself.
    /// </summary>
    private async void OnCheckUpdateClick(object? sender, EventArgs e)
    {
        await RunUpdateCheckAsync(isManualCheck: true);
    }

    /// <summary>
    /// Automatic checks (isManualCheck false) stay silent when nothing is found or the server
    /// cannot be reached, and speak up only when the policy asks for an optional or mandatory
    /// prompt. Manual checks always report an outcome.
    /// </summary>
    private async Task RunUpdateCheckAsync(bool isManualCheck)
    {
        if (UpdateService is null)
        {
            if (isManualCheck)
            {
                MessageBox.Show(this, "检查更新功能尚未启用。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return;
        }

        UpdateCheckResult result;
        try
        {
            // The version sent is the three-part string from GetAppVersion, for example "2.3.0".
            result = await UpdateService.CheckForUpdateAsync(GetAppVersion(), CancellationToken.None);
        }
        catch (Licensing.Http.UpdateApiException)
        {
            // deliberate fail-open per offline rule: keep current function, only manual checks may prompt.
            if (isManualCheck)
            {
                // An UpdateApiException gets a softer "try again later" message. Any other
                // exception is caught below and shows its own message with a warning icon.
                MessageBox.Show(this, "暂时无法连接更新服务器，请稍后再试。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return;
        }
        catch (Exception ex)
        {
            if (isManualCheck)
            {
                MessageBox.Show(this, "检查更新失败：" + ex.Message, "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return;
        }

        // Only signature-valid results update the latest version shown in the About box; the
        // prompt decision below still runs either way.
        if (result.SignatureValid)
        {
            _latestKnownVersion = result.LatestVersion;
        }

        // The policy receives the version the user last postponed along with the kind and manual
        // flag, so earlier "later" choices can affect whether a prompt appears.
        switch (Licensing.Update.UpdatePromptPolicy.Decide(result.Kind, result.LatestVersion, _deferredUpdateVersion, isManualCheck))
        {
            case Licensing.Update.UpdatePromptDecision.None:
                if (isManualCheck)
                {
                    MessageBox.Show(this, $"已是最新版本（{result.CurrentVersion}）。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                break;
            case Licensing.Update.UpdatePromptDecision.Optional:
                PromptOptionalUpdate(result);
                break;
            case Licensing.Update.UpdatePromptDecision.Mandatory:
                await ShowMandatoryUpdateAsync(result);
                break;
        }
    }

    private void PromptOptionalUpdate(UpdateCheckResult result)
    {
        // Release notes are appended after a blank line, and only when they are not blank.
        var notes = string.IsNullOrWhiteSpace(result.ReleaseNotes) ? string.Empty : $"\n\n更新说明：\n{result.ReleaseNotes}";
        // The same dialog type as the mandatory path is used, but its dismiss button reads
        // "later", and the download-and-apply work is handed over as a callback.
        using var dialog = new MandatoryUpdateDialog(
            $"发现新版本 {result.LatestVersion}（当前 {result.CurrentVersion}）。是否立即更新？{notes}",
            () => DownloadAndApplyAsync(result),
            "稍后");
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // OK means the updater was launched; the exit waits until the dialog's modal loop has ended.
            Application.Exit();
            return;
        }

        // Any other close records this version as deferred.
        _deferredUpdateVersion = result.LatestVersion;
    }

    /// <summary>
    /// _mandatoryUpdateInProgress stops a second mandatory dialog from opening while one is already
    /// shown, for example if another check finishes in the meantime.
    /// </summary>
    private async Task ShowMandatoryUpdateAsync(UpdateCheckResult result)
    {
        if (_mandatoryUpdateInProgress) return;
        _mandatoryUpdateInProgress = true;
        try
        {
            using var dialog = new MandatoryUpdateDialog(
                $"检测到必须安装的强制更新（新版本 {result.LatestVersion}，当前 {result.CurrentVersion}）。\n" +
                "在完成更新前无法继续使用本程序。",
                () => DownloadAndApplyAsync(result),
                "退出");
            // OK means the updater was launched; declining a mandatory update closes the application too.
            dialog.ShowDialog(this);
            // The application exits however the dialog was closed; the finally block still clears
            // the flag.
            Application.Exit();
        }
        finally
        {
            _mandatoryUpdateInProgress = false;
        }
    }

    /// <summary>
    /// Downloads the verified package, then applies it. Returns true iff the
    /// download succeeded AND the updater was launched (after which the
    /// caller exits the application); otherwise returns false.
    /// </summary>
    private async Task<bool> DownloadAndApplyAsync(UpdateCheckResult update)
    {
        // Every failure shows its own warning and returns false, so the calling dialog can stay
        // open and the application keeps running.
        if (UpdateDownloader is null)
        {
            MessageBox.Show(this, "下载组件尚未启用，无法应用更新。", "更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        DownloadResult download;
        try
        {
            // No progress receiver is passed, and the download cannot be cancelled.
            download = await UpdateDownloader.DownloadAsync(update, null, CancellationToken.None);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "更新包下载失败：" + ex.Message, "更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // Success needs both the Success flag and a non-blank local path. If FailureReason is
        // empty, the message shows only its prefix.
        if (!download.Success || string.IsNullOrWhiteSpace(download.LocalPath))
        {
            MessageBox.Show(this, "更新包校验失败：" + download.FailureReason, "更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        return LaunchUpdaterAndExit(download.LocalPath);
    }

    /// <summary>
    /// Resolves and spawns the external Updater, handing off the package for
    /// stop/swap/restart. Returns true iff the updater process was successfully
    /// launched (after which the caller should exit this process). If the updater
    /// executable cannot be found, surfaces an actionable message and returns
    /// false without exiting.
    /// </summary>
    private bool LaunchUpdaterAndExit(string verifiedPackagePath)
    {
        string? updaterExe = ResolveUpdaterExecutablePath();
        if (updaterExe is null)
        {
            MessageBox.Show(this,
                "未找到更新器程序（Updater.exe），无法应用更新。请确认安装目录完整后重试。",
                "更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // The target passed to the updater is the directory this application runs from.
        string targetDir = AppContext.BaseDirectory;
        // The relaunch path is the console's own executable (under Mono ProcessPath is the mono
        // binary). If it is empty, the "--relaunch" pair is left out of the arguments.
        string relaunchExe = typeof(MainForm).Assembly.Location;
        // The process id is written with invariant-culture digits in the --pid argument.
        int pid = Environment.ProcessId;

        // The Updater will overwrite this installation directory (which includes
        // Updater.exe itself while it runs). Stage a copy of the updater + its triad
        // into an out-of-install temp directory and launch THAT copy so the running
        // updater can safely replace everything in the install dir.
        try
        {
            // From here on, updaterExe points to the staged copy, so both FileName and
            // WorkingDirectory below refer to the temp folder.
            updaterExe = StageUpdaterToTemp(updaterExe);
        }
        catch (Exception stageEx)
        {
            MessageBox.Show(this,
                "准备更新器失败：" + stageEx.Message,
                "更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = updaterExe,
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(updaterExe) ?? targetDir
        };
        // Pass each argument discretely so a space/quote in log lines or paths can't
        // corrupt the command (ArgumentList quotes each element safely).
        startInfo.ArgumentList.Add("--package");
        // Arguments always come in flag/value pairs in this order: --package, --target, optionally
        // --relaunch, --pid, --service.
        startInfo.ArgumentList.Add(verifiedPackagePath);
        startInfo.ArgumentList.Add("--target");
        startInfo.ArgumentList.Add(targetDir);
        if (!string.IsNullOrWhiteSpace(relaunchExe))
        {
            startInfo.ArgumentList.Add("--relaunch");
            startInfo.ArgumentList.Add(relaunchExe);
        }
        startInfo.ArgumentList.Add("--pid");
        startInfo.ArgumentList.Add(pid.ToString(System.Globalization.CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add("--service");
        startInfo.ArgumentList.Add("DataBackupMonitor");

        try
        {
            // Returning true only means Process.Start did not throw; whether the update then
            // succeeds is up to the updater process.
            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "启动更新器失败：" + ex.Message, "更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // True only after Process.Start has returned without throwing; the caller then exits once
        // the update dialog has closed. Every earlier failure returns false and leaves this process running.
        return true;
    }

    // Updater.exe ships as a sibling of the main executable.
    private static string? ResolveUpdaterExecutablePath()
    {
        // The candidates are checked in order, and the first path that exists is returned; if
        // neither exists the result is null.
        var baseDir = AppContext.BaseDirectory;
        var candidates = new List<string>
        {
            Path.Combine(baseDir, "Updater.exe")
        };

        // In development/test runs the main executable sits one folder deep
        // (e.g. Ui/bin/Debug/net8.0-windows/) while the Updater sits next to it
        // (Updater/bin/Debug/net8.0-windows/). Probe both.
        var devCandidate = baseDir.Replace("\\Ui\\bin\\", "\\Updater\\bin\\");
        // Replace is ordinal and case-sensitive. A base such as
        // "C:\src\Ui\bin\Debug\net8.0-windows\" becomes
        // "C:\src\Updater\bin\Debug\net8.0-windows\Updater.exe". When the segment is absent, this
        // candidate is the same as the first one.
        candidates.Add(Path.Combine(devCandidate, "Updater.exe"));

        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Copies Updater.exe and its triad into a fresh temp directory (outside the
    /// installation directory) and returns the path to the staged Updater.exe, so
    /// the updater can safely overwrite the install directory while it runs.
    /// </summary>
    private static string StageUpdaterToTemp(string sourceUpdaterExe)
    {
        // A null directory, for example from a root path, is turned into an exception that the
        // caller reports as a staging failure.
        var sourceDir = Path.GetDirectoryName(sourceUpdaterExe);
        if (sourceDir is null)
        {
            throw new InvalidOperationException("无法定位更新器所在目录。");
        }
        // The GUID in "N" format (32 hex digits, no dashes) gives each update attempt its own
        // staging folder, so earlier runs never collide; this method does not delete the folder.
        var stagingDir = Path.Combine(Path.GetTempPath(), "DBM-Updater-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stagingDir);
        // The "Updater.*" pattern copies every file sharing that base name, such as the executable
        // and its side files; other files in the install directory are not copied.
        foreach (var file in Directory.GetFiles(sourceDir, "Updater.*"))
        {
            var dest = Path.Combine(stagingDir, Path.GetFileName(file));
            File.Copy(file, dest, overwrite: true);
        }

        var stagedExe = Path.Combine(stagingDir, "Updater.exe");
        // The check after copying catches a source folder that somehow lacks the executable; the
        // caller turns the exception into a warning and returns false.
        if (!File.Exists(stagedExe))
        {
            throw new FileNotFoundException("复制后的临时目录中缺少 Updater.exe。", stagedExe);
        }

        return stagedExe;
    }

    /// <summary>
    /// The latest version is a placeholder until a signature-valid update check has run in this
    /// session.
    /// </summary>
    private void OnAboutClick(object? sender, EventArgs e)
    {
        var currentVersion = GetAppVersion();
        var latestVersion = string.IsNullOrEmpty(_latestKnownVersion) ? "未知（请点击「检查更新」）" : _latestKnownVersion;
        var license = LicenseGate?.Current;
        var status = DescribeLicense(license);
        DateTime? expireDate = license?.ExpireDate;
        // With a license that has no expiry date, the text reads "permanent"; when no gate exists
        // at all (license null), it reads "unknown".
        var expires = expireDate?.ToString("yyyy-MM-dd") ?? (license is not null ? "永久" : "未知");
        var text =
            $"数据备份监控系统\n\n" +
            $"当前版本：{currentVersion}\n" +
            $"最新版本：{latestVersion}\n" +
            $"授权状态：{status}\n" +
            $"到期日期：{expires}\n\n" +
            $"———————————————\n" +
            $"开发商：示例软件工作室\n" +
            $"联系人：张三\n" +
            $"电话/微信：13800000000";
        MessageBox.Show(this, text, "关于", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// A null status means no license gate is connected. Kinds outside the three handled ones map
    /// to "unknown", and Grace includes the remaining days.
    /// </summary>
    private static string DescribeLicense(Licensing.Models.LicenseStatus? license)
    {
        if (license is null)
        {
            return "未接入授权";
        }

        return license.Kind switch
        {
            LicenseStatusKind.Licensed => "已授权",
            LicenseStatusKind.Grace => $"宽限期（剩余 {license.GraceDaysRemaining} 天）",
            LicenseStatusKind.Unlicensed => string.IsNullOrWhiteSpace(license.Reason) ? "未授权" : $"未授权（{license.Reason}）",
            _ => "未知"
        };
    }

    /// <summary>
    /// Version.Build is -1 when the assembly version has only two parts, so it is clamped to 0. For
    /// example, 2.3 gives "2.3.0"; with no version at all the result is "1.0.0". The revision part
    /// is always dropped.
    /// </summary>
    private static string GetAppVersion()
    {
        var version = typeof(MainForm).Assembly.GetName().Version ?? new Version(1, 0, 0);
        return $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
    }

    /// <summary>
    /// Only ApiBaseUrl is taken from the dialog; every other field keeps its loaded value. If
    /// loading throws, defaults are used without a message, so saving then writes the defaults plus
    /// the new URL.
    /// </summary>
    private async void OnLicensingSettingsClick(object? sender, EventArgs e)
    {
        if (LicensingConfigStore is null || string.IsNullOrEmpty(StartupPassphrase))
        {
            MessageBox.Show(this, "授权设置当前不可用。", "授权设置", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        Licensing.Models.LicensingClientConfig current;
        try
        {
            current = LicensingConfigStore.Load(StartupPassphrase!) ?? LicensingConfigStore.CreateDefault();
        }
        catch
        {
            current = LicensingConfigStore.CreateDefault();
        }

        using var dialog = new LicensingSettingsDialog(current, _brandingCompany);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var updated = current with { ApiBaseUrl = dialog.ApiBaseUrl };
        try
        {
            LicensingConfigStore.Save(updated, StartupPassphrase!);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "保存授权设置失败：" + ex.Message, "授权设置", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The gate is rebuilt and checked before the success message, so the banner already shows
        // the result from the new server when the message appears.
        await RebuildLicensingAndRecheckAsync();

        MessageBox.Show(this, "授权服务设置已保存。", "授权设置", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Without a passphrase or gate factory this returns early: the settings stay saved, but the
    /// running gate and update service are not replaced.
    /// </summary>
    private async Task RebuildLicensingAndRecheckAsync()
    {
        if (string.IsNullOrEmpty(StartupPassphrase) || LicenseGateFactory is null)
        {
            return;
        }

        (LicenseGate as IDisposable)?.Dispose();
        LicenseGate = LicenseGateFactory(StartupPassphrase!);
        if (UpdateServiceFactory is not null)
        {
            UpdateService = UpdateServiceFactory(StartupPassphrase!);
        }
        await RunGateCheckAndRecheckAsync();
    }

    /// <summary>启动时的一次性授权初始化。</summary>
    private async void InitializeLicensing()
    {
        // With no gate, the form is never switched to read-only at startup.
        if (LicenseGate is null)
        {
            return;
        }
        await RunGateCheckAndRecheckAsync();
    }

    /// <summary>一次性校验授权并订阅后续状态变更。</summary>
    private async Task RunGateCheckAndRecheckAsync()
    {
        if (LicenseGate is null)
        {
            return;
        }

        // 先以悲观状态进入，校验完成前保持只读。
        ApplyLicenseStatus(new LicenseStatus(LicenseStatusKind.Unlicensed, "正在校验授权…", 0, null), surfaceRegistration: false);

        LicenseStatus result;
        try
        {
            // Any exception from the check becomes an Unlicensed status carrying the error text,
            // so a failed check leaves the UI read-only.
            result = await LicenseGate.CheckAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            result = new LicenseStatus(LicenseStatusKind.Unlicensed, "授权校验失败：" + ex.Message, 0, null);
        }

        // The earlier placeholder status used surfaceRegistration false, so the register button
        // appears only after the real result is Unlicensed.
        ApplyLicenseStatus(result, surfaceRegistration: true);

        // 周期性复核（不阻塞 UI；失败不致崩溃）
        try
        {
            // The recheck runs every 12 hours on the current gate and reports through
            // OnLicenseStatusChanged. A rebuild disposes the old gate before this is called for
            // the new one.
            LicenseGate.StartPeriodicRecheck(TimeSpan.FromHours(12), OnLicenseStatusChanged);
        }
        catch
        {
            // 周期性复核属尽力而为，Start 不应影响启动
        }
    }

    /// <summary>接收后台复核线程的状态变更并切回 UI 线程更新横幅（失败安全）。</summary>
    private void OnLicenseStatusChanged(Licensing.Models.LicenseStatus status)
    {
        // Status changes that arrive after the form has closed are dropped before any control is
        // touched.
        if (IsDisposed)
        {
            return;
        }

        try
        {
            // Calls from a background thread are queued with BeginInvoke and run later on the UI
            // thread; calls already on the UI thread apply at once.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => ApplyLicenseStatus(status, surfaceRegistration: true)));
            }
            else
            {
                ApplyLicenseStatus(status, surfaceRegistration: true);
            }
        }
        catch
        {
            // 窗体句柄销毁时 BeginInvoke 可能抛出；后台复核属尽力而为，不致崩溃
        }
    }

    /// <summary>供外部调用更新当前授权状态（刷新横幅与闸门）。</summary>
    public void UpdateLicenseStatus(Licensing.Models.LicenseStatus status)
    {
        // A null status throws here; anything else goes through the same thread-safe path as
        // background recheck results.
        ArgumentNullException.ThrowIfNull(status);
        OnLicenseStatusChanged(status);
    }

    /// <summary>按授权状态切换横幅/注册入口/只读闸门。</summary>
    private void ApplyLicenseStatus(Licensing.Models.LicenseStatus status, bool surfaceRegistration)
    {
        // The field is updated before the controls so that GuardWrite, which reads only this
        // field, matches the new state.
        _licenseStatus = status.Kind;

        // For Unlicensed with surfaceRegistration false, the register button keeps its current
        // visibility. A kind outside these three cases leaves the banner and button unchanged.
        switch (status.Kind)
        {
            case LicenseStatusKind.Licensed:
                _licenseBannerPanel.Visible = false;
                _registerButton.Visible = false;
                break;
            case LicenseStatusKind.Grace:
                ShowBanner($"授权宽限期：剩余 {status.GraceDaysRemaining} 天，请尽快联网完成授权校验。",
                    Color.FromArgb(255, 244, 206), Color.FromArgb(120, 90, 0));
                _registerButton.Visible = false;
                break;
            case LicenseStatusKind.Unlicensed:
                ShowBanner(string.IsNullOrWhiteSpace(status.Reason)
                        ? "未授权：当前为只读模式，请完成软件注册后使用完整功能。"
                        : $"未授权（只读模式）：{status.Reason}。请完成软件注册后使用完整功能。",
                    Color.FromArgb(250, 222, 222), Color.FromArgb(150, 30, 30));
                if (surfaceRegistration)
                {
                    ShowRegistrationEntry();
                }
                break;
        }

        // Whether writes are allowed is decided only by WriteGuard for the stored kind, not by the
        // switch above, so the banner and the enabled state are set independently.
        ApplyReadOnlyToControls(readOnly: !Licensing.Access.WriteGuard.IsWriteAllowed(_licenseStatus));
    }

    private void ShowBanner(string text, Color back, Color fore)
    {
        _licenseBannerPanel.BackColor = back;
        _licenseBannerLabel.ForeColor = fore;
        _licenseBannerLabel.Text = text;
        _licenseBannerPanel.Visible = true;
    }

    /// <summary>显示“软件注册”入口。</summary>
    public void ShowRegistrationEntry()
    {
        _registerButton.Visible = true;
        _registerButton.BringToFront();
    }

    /// <summary>按授权状态禁用 UI 写入口；读取（浏览/查询/导出）保持可用。</summary>
    private void ApplyReadOnlyToControls(bool readOnly)
    {
        // Run and Stop depend on both the license and the service process: a null or exited
        // process counts as not running. For example, licensed and running gives Run off and Stop
        // on, while read-only turns both off.
        var enabled = !readOnly;
        _saveConfigButton.Enabled = enabled;
        _changePasswordButton.Enabled = enabled;
        _exchangeTokenButton.Enabled = enabled;
        _refreshTokenButton.Enabled = enabled;
        _mirrorAddButton.Enabled = enabled;
        _mirrorEditButton.Enabled = enabled;
        _mirrorDeleteButton.Enabled = enabled;
        _jobsAddButton.Enabled = enabled;
        _jobsEditButton.Enabled = enabled;
        _jobsDeleteButton.Enabled = enabled;
        _raidConfigButton.Enabled = enabled;

        var running = _serviceProcess is { HasExited: false };
        _runButton.Enabled = enabled && !running;
        _stopRunButton.Enabled = enabled && running;

        // RefreshServiceStatus is called only after all enabled flags have been set.
        RefreshServiceStatus();
    }

    /// <summary>写操作前置检查：未授权则弹窗拒绝。返回 true 表示允许继续。</summary>
    private bool GuardWrite()
    {
        // This is the per-action counterpart to the disabled buttons: handlers that call it are
        // refused with a warning while the stored status does not allow writes.
        if (Licensing.Access.WriteGuard.IsWriteAllowed(_licenseStatus))
        {
            return true;
        }

        MessageBox.Show(this,
            "未授权：当前为只读模式，不允许此操作。请先完成软件注册。",
            "操作被拒绝", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    /// <summary>把运行控件从品牌条搬到配置页下方的操作栏。</summary>
    private void RelocateRunControlsToConfigTab()
    {
        // The three run controls move from the brand panel to the config tab's button panel with
        // new right-anchored positions. Each call also creates a new caption label and adds it to
        // that panel.
        _brandPanel.Controls.Remove(_runStatusLabel);
        _brandPanel.Controls.Remove(_runButton);
        _brandPanel.Controls.Remove(_stopRunButton);

        var runStatusText = new Label
        {
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            AutoSize = true,
            Location = new Point(548, 18),
            Text = "运行状态："
        };

        _runStatusLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _runStatusLabel.AutoSize = true;
        _runStatusLabel.Location = new Point(614, 18);

        _runButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _runButton.Location = new Point(700, 8);
        _runButton.Size = new Size(86, 30);

        _stopRunButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _stopRunButton.Location = new Point(792, 8);
        _stopRunButton.Size = new Size(86, 30);

        _configButtonPanel.Controls.Add(runStatusText);
        _configButtonPanel.Controls.Add(_runStatusLabel);
        _configButtonPanel.Controls.Add(_runButton);
        _configButtonPanel.Controls.Add(_stopRunButton);
    }

}
