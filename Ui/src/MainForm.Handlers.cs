/*
 * Handles the main form's configuration and service buttons. The token buttons send the typed keys
 * to an OAuth token endpoint and write the returned tokens into text boxes; saving them is a
 * separate step. The webhook test signs the URL when a secret is set and posts a text message. The
 * mirror and job grid handlers pass a selected row through an edit dialog and parse the cell
 * strings back into domain records. Service actions run in-process for administrators and
 * otherwise launch the service executable elevated with a flag, then refresh the displayed status.
 */
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Security.Principal;
using Core.Configuration;
using Core.Domain;
using Core.Security;
using Core.Abstractions;

namespace Ui;

public partial class MainForm : Form
{
    /// <summary>
    /// As an async void handler, it has no caller to catch exceptions. The try/catch turns every
    /// failure into the config message, and the finally restores the button even when the try block
    /// returns early.
    /// </summary>
    private async void OnExchangeTokenClick(object sender, EventArgs e)
    {
        if (!GuardWrite()) return;


        // Values are trimmed before the empty checks, so input made only of spaces is rejected as
        // missing.
        var appKey = _appKeyText.Text.Trim();
        var secretKey = _secretKeyText.Text.Trim();
        var code = _authCodeText.Text.Trim();

        if (string.IsNullOrEmpty(appKey) || string.IsNullOrEmpty(secretKey))
        {
            SetConfigMessage("请先填写 AppKey 与 SecretKey，再换取 Token。", isError: true);
            return;
        }
        if (string.IsNullOrEmpty(code))
        {
            SetConfigMessage("请先粘贴授权码(code)。点②完成授权后页面会显示 code。", isError: true);
            return;
        }

        // Each value is percent-escaped so that an ampersand, plus sign or equals sign in a code
        // or key cannot break the query string into extra parameters.
        var url = "https://openapi.baidu.com/oauth/2.0/token"
                  + "?grant_type=authorization_code"
                  + "&code=" + Uri.EscapeDataString(code)
                  + "&client_id=" + Uri.EscapeDataString(appKey)
                  + "&client_secret=" + Uri.EscapeDataString(secretKey)
                  + "&redirect_uri=oob";

        // The button stays disabled while the request is in flight, so a second click cannot send
        // a duplicate exchange. The original label is saved so the finally block can put it back.
        _exchangeTokenButton.Enabled = false;
        var originalText = _exchangeTokenButton.Text;
        _exchangeTokenButton.Text = "换取中…";
        try
        {
            // GetStringAsync throws on a non-success HTTP status, so those failures reach the
            // catch block rather than the error-property branch below.
            var body = await _httpClient.GetStringAsync(url);
            // A body that is not JSON makes Parse throw, and that also lands in the catch block.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Handles an error object returned with a success status. For example,
            // {"error":"invalid_grant"} with no description shows "invalid_grant" followed by an
            // empty description.
            if (root.TryGetProperty("error", out var errEl))
            {
                var err = errEl.GetString() ?? "unknown_error";
                var desc = root.TryGetProperty("error_description", out var descEl) ? (descEl.GetString() ?? string.Empty) : string.Empty;
                SetConfigMessage($"换取 Token 失败：{err} {desc}", isError: true);
                return;
            }
            // Both tokens are required. If either is missing, neither box is written and the
            // previous values remain.
            var access = root.TryGetProperty("access_token", out var accessEl) ? accessEl.GetString() : null;
            var refresh = root.TryGetProperty("refresh_token", out var refreshEl) ? refreshEl.GetString() : null;
            if (string.IsNullOrEmpty(access) || string.IsNullOrEmpty(refresh))
            {
                SetConfigMessage("接口返回中缺少 access_token / refresh_token。", isError: true);
                return;
            }
            // Only the text boxes change here; the tokens are persisted only when the user saves
            // the configuration.
            _accessTokenText.Text = access;
            _refreshTokenText.Text = refresh;
            SetConfigMessage("已获取 AccessToken / RefreshToken，请记得点「保存配置（加密）」。", isError: false);
        }
        catch (Exception ex)
        {
            SetConfigMessage($"换取 Token 失败：{ex.Message}", isError: true);
        }
        finally
        {
            _exchangeTokenButton.Text = originalText;
            _exchangeTokenButton.Enabled = true;
        }
    }

    /// <summary>
    /// Uses the same flow as the authorization-code exchange, with the stored refresh token as the
    /// grant. It differs only in which fields must appear in the response.
    /// </summary>
    private async void OnRefreshTokenClick(object sender, EventArgs e)
    {
        if (!GuardWrite()) return;


        var appKey = _appKeyText.Text.Trim();
        var secretKey = _secretKeyText.Text.Trim();
        var refreshToken = _refreshTokenText.Text.Trim();

        if (string.IsNullOrEmpty(appKey) || string.IsNullOrEmpty(secretKey))
        {
            SetConfigMessage("请先填写 AppKey 与 SecretKey，再刷新 Token。", isError: true);
            return;
        }
        if (string.IsNullOrEmpty(refreshToken))
        {
            SetConfigMessage("缺少 RefreshToken，请先用授权码换取一次 Token。", isError: true);
            return;
        }

        // This grant sends no redirect_uri parameter.
        var url = "https://openapi.baidu.com/oauth/2.0/token"
                  + "?grant_type=refresh_token"
                  + "&refresh_token=" + Uri.EscapeDataString(refreshToken)
                  + "&client_id=" + Uri.EscapeDataString(appKey)
                  + "&client_secret=" + Uri.EscapeDataString(secretKey);

        _refreshTokenButton.Enabled = false;
        var originalText = _refreshTokenButton.Text;
        _refreshTokenButton.Text = "刷新中…";
        try
        {
            var body = await _httpClient.GetStringAsync(url);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("error", out var errEl))
            {
                var err = errEl.GetString() ?? "unknown_error";
                var desc = root.TryGetProperty("error_description", out var descEl) ? (descEl.GetString() ?? string.Empty) : string.Empty;
                SetConfigMessage($"刷新 Token 失败：{err} {desc}", isError: true);
                return;
            }
            var access = root.TryGetProperty("access_token", out var accessEl) ? accessEl.GetString() : null;
            var refresh = root.TryGetProperty("refresh_token", out var refreshEl) ? refreshEl.GetString() : null;
            // Only the access token is required here. A response without a refresh token is still
            // treated as a success.
            if (string.IsNullOrEmpty(access))
            {
                SetConfigMessage("接口返回中缺少 access_token。", isError: true);
                return;
            }
            _accessTokenText.Text = access;
            // The refresh token box is overwritten only when the response carries a new value;
            // otherwise the existing token is kept.
            if (!string.IsNullOrEmpty(refresh)) _refreshTokenText.Text = refresh;
            SetConfigMessage("已刷新 AccessToken，请记得点「保存配置（加密）」。", isError: false);
        }
        catch (Exception ex)
        {
            SetConfigMessage($"刷新 Token 失败：{ex.Message}", isError: true);
        }
        finally
        {
            _refreshTokenButton.Text = originalText;
            _refreshTokenButton.Enabled = true;
        }
    }

    private void OnDingTalkDocLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        OpenUrl("https://open.dingtalk.com/document/robots/custom-robot-access");
    }

    /// <summary>
    /// Posts a fixed text message to the webhook to check that the channel works. It does not call
    /// GuardWrite, because nothing in the configuration changes.
    /// </summary>
    private async void OnDingTalkTestClick(object sender, EventArgs e)
    {
        var webhook = _webhookUrlText.Text.Trim();
        var secret = _dingSecretText.Text.Trim();
        if (string.IsNullOrEmpty(webhook))
        {
            SetConfigMessage("请先填写钉钉 WebhookUrl。", isError: true);
            return;
        }

        // The signature timestamp is taken at this moment, just before sending.
        var sendUrl = BuildDingTalkSignedUrl(webhook, secret, DateTime.UtcNow);
        // The anonymous object serializes to {"msgtype":"text","text":{"content":...}}, the shape
        // of a text robot message.
        var payload = JsonSerializer.Serialize(new
        {
            msgtype = "text",
            text = new { content = "【数据备份监控系统】测试消息：钉钉通知通道已连通。" }
        });

        _dingTalkTestButton.Enabled = false;
        var originalText = _dingTalkTestButton.Text;
        _dingTalkTestButton.Text = "发送中…";
        try
        {
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var resp = await _httpClient.PostAsync(sendUrl, content);
            var body = await resp.Content.ReadAsStringAsync();
            // A non-success HTTP status is reported by its numeric code only, and the body is not
            // parsed.
            if (!resp.IsSuccessStatusCode)
            {
                SetConfigMessage($"测试发送失败：HTTP {(int)resp.StatusCode}。", isError: true);
                return;
            }
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A success response can still carry an error code. Only a numeric, non-zero errcode
            // counts as a failure, so a missing or non-numeric errcode is treated as success.
            if (root.TryGetProperty("errcode", out var errCodeEl)
                && errCodeEl.ValueKind == JsonValueKind.Number
                && errCodeEl.GetInt32() != 0)
            {
                var errmsg = root.TryGetProperty("errmsg", out var errMsgEl) ? (errMsgEl.GetString() ?? string.Empty) : string.Empty;
                SetConfigMessage($"钉钉返回错误：errcode={errCodeEl.GetInt32()} {errmsg}", isError: true);
                return;
            }
            SetConfigMessage("测试消息已发送，请到钉钉群查看是否收到。", isError: false);
        }
        catch (Exception ex)
        {
            SetConfigMessage($"测试发送失败：{ex.Message}", isError: true);
        }
        finally
        {
            _dingTalkTestButton.Text = originalText;
            _dingTalkTestButton.Enabled = true;
        }
    }

    /// <summary>
    /// Returns the URL unchanged when the secret is empty. Otherwise it appends timestamp and sign
    /// parameters, where sign is the Base64 HMAC-SHA256 of "timestamp\nsecret" keyed by the secret,
    /// escaped for use in a query.
    /// </summary>
    private static string BuildDingTalkSignedUrl(string webhookUrl, string secret, DateTime now)
    {
        if (string.IsNullOrEmpty(secret)) return webhookUrl;

        // A webhook that already has a query, such as one ending in "?access_token=x", gets "&"; a
        // URL with no query gets "?".
        var separator = webhookUrl.Contains('?') ? "&" : "?";
        // The time is normalized to UTC and counted in milliseconds since the Unix epoch. For
        // example, one second after the epoch gives 1000.
        var timestampMs = new DateTimeOffset(now.ToUniversalTime()).ToUnixTimeMilliseconds();
        // With timestamp 1000 and secret "abc", the signed text is "1000", a newline, then "abc".
        var stringToSign = $"{timestampMs}\n{secret}";

        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign));
        // Base64 output can contain "+", "/" and "=", which would be misread in a query string
        // unless escaped.
        var sign = Uri.EscapeDataString(Convert.ToBase64String(hash));
        return $"{webhookUrl}{separator}timestamp={timestampMs}&sign={sign}";
    }

    /// <summary>
    /// UseShellExecute hands the URL to the shell, which opens it in the default browser. If that
    /// fails, a dialog shows the URL so the user can open it by hand.
    /// </summary>
    private void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"无法打开浏览器：{ex.Message}\n请手动访问：{url}", "打开链接失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Starts the dialog at the current path when the text names an existing folder. The target
    /// text changes only on OK, so cancelling leaves it as it was.
    /// </summary>
    private void BrowseFolderInto(TextBox target)
    {
        if (!string.IsNullOrWhiteSpace(target.Text) && Directory.Exists(target.Text))
        {
            _folderBrowserDialog.SelectedPath = target.Text;
        }
        if (_folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
        {
            target.Text = _folderBrowserDialog.SelectedPath;
        }
    }

    /// <summary>
    /// Rows.Add fills cells by position, so the argument order must match the grid's column order.
    /// The polling interval is stored as invariant-culture text.
    /// </summary>
    private void OnMirrorAddRow(object sender, EventArgs e)
    {
        if (!GuardWrite()) return;
        using var dialog = new MirrorTargetDialog(null);
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _mirrorGrid.Rows.Add(dialog.TargetName, dialog.ConnectionString, dialog.PollingIntervalSeconds.ToString(CultureInfo.InvariantCulture), dialog.MonitoredDatabases);
        }
    }

    private void OnMirrorEditRow(object sender, EventArgs e)
    {
        EditSelectedMirror();
    }

    /// <summary>
    /// Rebuilds a MirrorTarget from the row's cells so the dialog opens prefilled. On OK, each
    /// field is written back into the same row by column index.
    /// </summary>
    private void EditSelectedMirror()
    {
        if (!GuardWrite()) return;
        var row = GetSelectedRow(_mirrorGrid);
        if (row is null)
        {
            SetConfigMessage("请先在列表中选择一行镜像目标再编辑。", isError: true);
            return;
        }

        // The poll cell is parsed with ParseIntOrZero, so a blank, invalid or negative value opens
        // in the dialog as 0.
        var existing = new MirrorTarget(
            GetCell(row, _mirrorNameColumn.Index),
            GetCell(row, _mirrorConnColumn.Index),
            ParseIntOrZero(GetCell(row, _mirrorPollColumn.Index)),
            GetCell(row, _mirrorDbsColumn.Index));
        using var dialog = new MirrorTargetDialog(existing);
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            row.Cells[_mirrorNameColumn.Index].Value = dialog.TargetName;
            row.Cells[_mirrorConnColumn.Index].Value = dialog.ConnectionString;
            row.Cells[_mirrorPollColumn.Index].Value = dialog.PollingIntervalSeconds.ToString(CultureInfo.InvariantCulture);
            row.Cells[_mirrorDbsColumn.Index].Value = dialog.MonitoredDatabases;
        }
    }

    private void OnMirrorDeleteRow(object sender, EventArgs e)
    {
        if (!GuardWrite()) return;
        DeleteSelectedRows(_mirrorGrid);
    }

    /// <summary>
    /// Adds ten values by position. The two flags are stored as the text "是" or "否", which
    /// EditSelectedJob later compares ordinally to read them back.
    /// </summary>
    private void OnJobsAddRow(object sender, EventArgs e)
    {
        if (!GuardWrite()) return;
        using var dialog = new BackupJobDialog(null);
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _jobsGrid.Rows.Add(
                dialog.JobName,
                dialog.ConnectionString,
                dialog.Database,
                dialog.Schedule,
                dialog.LocalDir,
                dialog.MaxUploadRetries.ToString(CultureInfo.InvariantCulture),
                dialog.BaiduTargetDir,
                dialog.EnableDifferential ? "是" : "否",
                dialog.FullBackupDayOfMonth.ToString(CultureInfo.InvariantCulture),
                dialog.UseMonthlyFolders ? "是" : "否");
        }
    }

    private void OnJobsEditRow(object sender, EventArgs e)
    {
        EditSelectedJob();
    }

    private void EditSelectedJob()
    {
        if (!GuardWrite()) return;
        var row = GetSelectedRow(_jobsGrid);
        if (row is null)
        {
            SetConfigMessage("请先在列表中选择一行备份任务再编辑。", isError: true);
            return;
        }

        // Each flag is true only when its cell is exactly "是". The full-backup day goes through
        // ParseDayOrDefault, so a bad cell opens as day 1.
        var existing = new BackupJob(
            GetCell(row, _jobNameColumn.Index),
            GetCell(row, _jobConnColumn.Index),
            GetCell(row, _jobDatabaseColumn.Index),
            GetCell(row, _jobScheduleColumn.Index),
            GetCell(row, _jobLocalDirColumn.Index),
            ParseIntOrZero(GetCell(row, _jobMaxRetriesColumn.Index)),
            GetCell(row, _jobBaiduDirColumn.Index),
            string.Equals(GetCell(row, _jobDiffColumn.Index), "是", StringComparison.Ordinal),
            ParseDayOrDefault(GetCell(row, _jobFullDayColumn.Index)),
            string.Equals(GetCell(row, _jobMonthlyColumn.Index), "是", StringComparison.Ordinal));
        using var dialog = new BackupJobDialog(existing);
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            row.Cells[_jobNameColumn.Index].Value = dialog.JobName;
            row.Cells[_jobConnColumn.Index].Value = dialog.ConnectionString;
            row.Cells[_jobDatabaseColumn.Index].Value = dialog.Database;
            row.Cells[_jobScheduleColumn.Index].Value = dialog.Schedule;
            row.Cells[_jobLocalDirColumn.Index].Value = dialog.LocalDir;
            row.Cells[_jobMaxRetriesColumn.Index].Value = dialog.MaxUploadRetries.ToString(CultureInfo.InvariantCulture);
            row.Cells[_jobBaiduDirColumn.Index].Value = dialog.BaiduTargetDir;
            row.Cells[_jobDiffColumn.Index].Value = dialog.EnableDifferential ? "是" : "否";
            row.Cells[_jobFullDayColumn.Index].Value = dialog.FullBackupDayOfMonth.ToString(CultureInfo.InvariantCulture);
            row.Cells[_jobMonthlyColumn.Index].Value = dialog.UseMonthlyFolders ? "是" : "否";
        }
    }

    private void OnJobsDeleteRow(object sender, EventArgs e)
    {
        if (!GuardWrite()) return;
        DeleteSelectedRows(_jobsGrid);
    }

    /// <summary>
    /// Prefers the current row unless it is the placeholder new row. Otherwise it takes the first
    /// selected row that is not new, and returns null when there is none.
    /// </summary>
    private static DataGridViewRow? GetSelectedRow(DataGridView grid)
    {
        if (grid.CurrentRow is { IsNewRow: false } current) return current;
        foreach (DataGridViewRow row in grid.SelectedRows)
        {
            if (!row.IsNewRow) return row;
        }
        return null;
    }

    /// <summary>
    /// Returns 0 for text that cannot be parsed and for negative numbers. For example, " 30 " gives
    /// 30, "-5" gives 0 and "abc" gives 0.
    /// </summary>
    private static int ParseIntOrZero(string? raw)
    {
        return int.TryParse(raw?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value >= 0
            ? value
            : 0;
    }

    /// <summary>
    /// Clamps the day to the range 1 to 28, a day that exists in every month. For example, "0"
    /// gives 1, "31" gives 28, and empty or unparsable text gives 1.
    /// </summary>
    private static int ParseDayOrDefault(string? raw)
    {
        return int.TryParse(raw?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? Math.Min(Math.Max(value, 1), 28)
            : 1;
    }

    /// <summary>
    /// Skips the placeholder new row, which the grid does not allow to be removed.
    /// </summary>
    private static void DeleteSelectedRows(DataGridView grid)
    {
        foreach (DataGridViewRow row in grid.SelectedRows)
        {
            if (!row.IsNewRow) grid.Rows.Remove(row);
        }
    }

    /// <summary>
    /// Error text is shown in red and success text in green. SetServiceMessage uses the same colors
    /// for its own label.
    /// </summary>
    private void SetConfigMessage(string message, bool isError)
    {
        _configMessageLabel.ForeColor = isError ? Color.Firebrick : Color.ForestGreen;
        _configMessageLabel.Text = message;
    }

    private void OnRefreshClick(object sender, EventArgs e)
    {
        RefreshStatus();
    }

    /// <summary>
    /// Loads up to MaxRows recent events and logs from the local store and maps them to row views.
    /// The event type enum is turned into a string for display. Assigning DataSource rebinds each
    /// grid to the new lists.
    /// </summary>
    private void RefreshStatus()
    {
        var events = _localStore.GetRecentEvents(MaxRows)
            .Select(evt => new EventRowView(evt.OccurredAt, evt.EventType.ToString(), evt.Source, evt.DedupKey, evt.PayloadJson))
            .ToList();
        _eventsGrid.DataSource = events;

        var logs = _localStore.GetRecentLogs(MaxRows)
            .Select(log => new LogRowView(log.CreatedAt, log.Level, log.Source, log.Message))
            .ToList();
        _logsGrid.DataSource = logs;
    }

    /// <summary>
    /// After confirmation, it saves the service passphrase and then installs, either in-process or
    /// through an elevated child process. The status display is refreshed whatever the outcome.
    /// </summary>
    private void OnInstallServiceClick(object sender, EventArgs e)
    {
        if (!GuardWrite()) return;
        var confirm = MessageBox.Show(
            this,
            "确认将本程序对应的 Windows 服务安装为随系统自启动？\n\n此操作需要管理员权限，确认后将弹出「用户账户控制(UAC)」授权窗口。",
            "安装服务",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes) return;

        // Runs before either install path. Any failure only shows a warning, and the install still
        // goes ahead.
        TrySaveServicePassphraseOrWarn();

        var svcAccount = _serviceAccountText.Text.Trim();
        // Only the account name is trimmed; the password is used exactly as typed.
        var svcPassword = _servicePasswordText.Text;
        // A blank or whitespace-only account means null is passed for both credentials, which the
        // success text reports as Local System.
        var useCustomAccount = !string.IsNullOrWhiteSpace(svcAccount);
        var successMessage = useCustomAccount
            ? $"服务已安装并配置为自启动，运行账户：{svcAccount}。"
            : "服务已安装并配置为自启动（Local System）。";

        if (IsRunningAsAdmin())
        {
            try
            {
                _serviceInstaller.Install(
                    useCustomAccount ? svcAccount : null,
                    useCustomAccount ? svcPassword : null);
                SetServiceMessage(successMessage, isError: false);
            }
            catch (Exception ex)
            {
                SetServiceMessage($"安装失败：{ex.Message}", isError: true);
            }
        }
        else
        {
            // 通过 runas 提权执行时，环境变量不会跨到提权进程，必须把账户凭据临时落盘后传给 DataBackupMonitor.exe 读取。
            var credPath = UiCompositionRoot.ResolveServiceInstallCredPath();
            // Because of this flag, the finally block deletes the credential file only if this
            // call wrote it. The elevated command has exited by then, since
            // TryRunElevatedServiceCommand waits for it, so the file exists only while the install
            // runs.
            var saved = false;
            try
            {
                if (useCustomAccount)
                {
                    ServiceInstallCredentials.Save(credPath, svcAccount, svcPassword);
                    saved = true;
                }
                if (TryRunElevatedServiceCommand("--install", out var message))
                {
                    SetServiceMessage(successMessage, isError: false);
                }
                else
                {
                    SetServiceMessage(string.IsNullOrEmpty(message) ? "安装失败。" : "安装：" + message, isError: true);
                }
            }
            catch (Exception ex)
            {
                SetServiceMessage($"安装失败：{ex.Message}", isError: true);
            }
            finally
            {
                if (saved) ServiceInstallCredentials.Delete(credPath);
            }
        }
        RefreshServiceStatus();
    }

    /// <summary>
    /// With no startup passphrase it warns and saves nothing. A save failure is also only reported,
    /// and the exception is not rethrown, so the caller always continues.
    /// </summary>
    private void TrySaveServicePassphraseOrWarn()
    {
        if (string.IsNullOrEmpty(StartupPassphrase))
        {
            MessageBox.Show(
                this,
                "未取得登录口令，无法为服务保存解密口令。已安装的服务可能以最小配置空转，无法按配置监控/同步。",
                "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            ServicePassphraseProtector.Save(UiCompositionRoot.ResolveServicePassphrasePath(), StartupPassphrase);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                $"保存服务启动口令失败：{ex.Message}\n\n服务可能无法解密配置而空转。请确认安装目录可写后重新「安装服务」。",
                "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OnUninstallServiceClick(object sender, EventArgs e)
    {
        if (!GuardWrite()) return;
        var confirm = MessageBox.Show(
            this,
            "确认从操作系统中卸载该 Windows 服务？\n\n此操作需要管理员权限，确认后将弹出「用户账户控制(UAC)」授权窗口。",
            "卸载服务",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes) return;

        // The operation's result is shown by ExecuteServiceOperation; the check that follows asks
        // the service manager directly whether the service is still installed.
        ExecuteServiceOperation("--uninstall", () => _serviceInstaller.Uninstall(), "服务已卸载。", "卸载");
        // The stored passphrase is deleted only once the service is no longer installed.
        if (!_serviceInstaller.QueryStatus().Installed)
        {
            ServicePassphraseProtector.Delete(UiCompositionRoot.ResolveServicePassphrasePath());
        }
    }

    private void OnStartServiceClick(object sender, EventArgs e)
    {
        if (!GuardWrite()) return;
        ExecuteServiceOperation("--start", () => _serviceInstaller.Start(), "服务已启动（如未安装请先安装）。", "启动");
    }

    private void OnStopServiceClick(object sender, EventArgs e)
    {
        if (!GuardWrite()) return;
        ExecuteServiceOperation("--stop", () => _serviceInstaller.Stop(), "服务已停止。", "停止");
    }

    /// <summary>
    /// flag is the command-line argument for the elevated path, and inProcessOp is used when the
    /// process is already an administrator. opName prefixes failure text; for example, "停止" with
    /// exception message "x" gives "停止失败：x".
    /// </summary>
    private void ExecuteServiceOperation(string flag, Action inProcessOp, string successMessage, string opName)
    {
        if (IsRunningAsAdmin())
        {
            try
            {
                inProcessOp();
                SetServiceMessage(successMessage, isError: false);
            }
            catch (Exception ex)
            {
                SetServiceMessage($"{opName}失败：{ex.Message}", isError: true);
            }
        }
        else
        {
            if (TryRunElevatedServiceCommand(flag, out var message))
            {
                SetServiceMessage(successMessage, isError: false);
            }
            else
            {
                SetServiceMessage(string.IsNullOrEmpty(message) ? $"{opName}失败。" : $"{opName}：{message}", isError: true);
            }
        }
        // The status is refreshed after both success and failure, so the label reflects the real
        // service state.
        RefreshServiceStatus();
    }

    /// <summary>
    /// Any exception while reading the current identity yields false, which sends the caller down
    /// the elevated path.
    /// </summary>
    private static bool IsRunningAsAdmin()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Launches the service executable with the runas verb, which with UseShellExecute triggers the
    /// elevation prompt. It treats exit code 0 as success and returns any other result as a message
    /// for the caller to display.
    /// </summary>
    private bool TryRunElevatedServiceCommand(string flag, out string message)
    {
        var serviceExe = ResolveServiceExecutablePath();
        if (serviceExe is null)
        {
            message = "未找到 Service.exe，无法执行该操作。请确认它与管理端位于同一目录。";
            return false;
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = serviceExe,
                Arguments = flag,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
            };
            using var process = Process.Start(psi);
            // Process.Start can return null when the shell starts no new process, so there is no
            // handle to wait on.
            if (process is null)
            {
                message = "无法启动提权进程。";
                return false;
            }
            // Blocks the UI thread until the elevated process exits, so the form does not respond
            // during the operation.
            process.WaitForExit();
            if (process.ExitCode == 0)
            {
                message = string.Empty;
                return true;
            }
            message = $"操作未成功（退出码 {process.ExitCode}）。请点「刷新状态」确认，或检查是否权限不足/服务已处于目标状态。";
            return false;
        }
        catch (Win32Exception)
        {
            message = "已取消管理员授权，操作未执行。";
            return false;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return false;
        }
    }

    private void SetServiceMessage(string message, bool isError)
    {
        _serviceMessageLabel.ForeColor = isError ? Color.Firebrick : Color.ForestGreen;
        _serviceMessageLabel.Text = message;
    }

    /// <summary>
    /// Disposes the components container when called from Dispose rather than a finalizer, then
    /// lets the base form release its own resources.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }
}
