/*
 * Two modal editors are defined here: one edits a backup job's settings and one collects a
 * password change. BackupJobDialog is built entirely in its constructor, optionally prefilled from
 * an existing BackupJob. The caller reads its public properties after ShowDialog returns OK. The
 * schedule is kept as one string: LoadSchedule parses it into one of three modes (daily time,
 * interval seconds, custom text), and BuildSchedule turns the visible controls back into a string.
 * The Build and Test buttons hand the connection text to ConnectionStringDialog and
 * SqlConnectionTester. ChangePasswordDialog only checks the entered passwords against each other
 * before closing with OK.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Core.Configuration;

namespace Ui;
//配置编辑窗体
public sealed class BackupJobDialog : Form
{
    /// <summary>
    /// Controls are created once and placed at fixed pixel positions. The daily hour/minute combos,
    /// the interval box and the custom text box share the row at y=206, and UpdateScheduleFields
    /// shows only one set.
    /// </summary>
    private readonly TextBox _nameText = new();
    private readonly TextBox _connText = new();
    private readonly Button _buildButton = new();
    private readonly Button _testButton = new();
    private readonly TextBox _databaseText = new();
    private readonly ComboBox _scheduleModeCombo = new();
    private readonly ComboBox _hourCombo = new();
    private readonly Label _colonLabel = new();
    private readonly ComboBox _minuteCombo = new();
    private readonly NumericUpDown _intervalNumeric = new();
    private readonly Label _intervalUnitLabel = new();
    private readonly TextBox _scheduleCustomText = new();
    private readonly Label _scheduleHint = new();
    private readonly CheckBox _enableDifferentialCheck = new();
    private readonly Label _fullDayLabel = new();
    private readonly ComboBox _fullDayCombo = new();
    private readonly CheckBox _monthlyFolderCheck = new();
    private readonly TextBox _localDirText = new();
    private readonly Button _browseButton = new();
    private readonly NumericUpDown _retriesNumeric = new();
    private readonly TextBox _baiduDirText = new();
    private readonly Label _msgLabel = new();
    private readonly Button _saveButton = new();
    private readonly Button _cancelButton = new();
    private readonly FolderBrowserDialog _folderDialog = new();

    /// <summary>
    /// These properties read the controls live and trim the text, so read them after ShowDialog
    /// returns OK; whitespace-only input comes back as an empty string.
    /// </summary>
    public string JobName => _nameText.Text.Trim();
    public string ConnectionString => _connText.Text.Trim();
    public string Database => _databaseText.Text.Trim();
    /// <summary>
    /// Schedule is rebuilt from the visible mode's controls on every read, not stored.
    /// </summary>
    public string Schedule => BuildSchedule();
    public string LocalDir => _localDirText.Text.Trim();
    /// <summary>
    /// The control limits Value to 0–100, so the decimal-to-int cast always fits.
    /// </summary>
    public int MaxUploadRetries => (int)_retriesNumeric.Value;
    public string BaiduTargetDir => _baiduDirText.Text.Trim();
    public bool EnableDifferential => _enableDifferentialCheck.Checked;
    /// <summary>
    /// Items are "1".."28", so this normally returns the selected day; it falls back to 1 when
    /// nothing is selected or the item doesn't parse.
    /// </summary>
    public int FullBackupDayOfMonth => _fullDayCombo.SelectedItem is string s && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var day)
        ? day
        : 1;
    public bool UseMonthlyFolders => _monthlyFolderCheck.Checked;

    /// <summary>
    /// When existing is null the form keeps its defaults: daily at 02:00, interval 3600 s, 3
    /// retries, full-backup day 1, differential off.
    /// </summary>
    public BackupJobDialog(BackupJob? existing = null)
    {
        // The title depends only on whether a job was passed in.
        Text = existing == null ? "新建备份配置" : "编辑备份配置";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(560, 560);
        Font = new Font("Microsoft YaHei UI", 9F);

        var nameLabel = new Label { Text = "配置名称 *", AutoSize = true, Location = new Point(20, 16) };
        _nameText.Location = new Point(20, 38);
        _nameText.Size = new Size(510, 25);

        var connLabel = new Label { Text = "数据库连接 *", AutoSize = true, Location = new Point(20, 72) };
        _connText.Location = new Point(20, 94);
        _connText.Size = new Size(350, 25);

        _buildButton.Location = new Point(378, 93);
        _buildButton.Size = new Size(70, 27);
        _buildButton.Text = "构建…";
        _buildButton.Click += OnBuildClick;

        _testButton.Location = new Point(460, 93);
        _testButton.Size = new Size(70, 27);
        _testButton.Text = "测试";
        _testButton.Click += OnTestClick;

        var dbLabel = new Label { Text = "数据库名称", AutoSize = true, Location = new Point(20, 128) };
        _databaseText.Location = new Point(20, 150);
        _databaseText.Size = new Size(510, 25);

        var schedLabel = new Label { Text = "备份计划（触发时间）", AutoSize = true, Location = new Point(20, 184) };
        _scheduleModeCombo.Location = new Point(20, 206);
        _scheduleModeCombo.Size = new Size(160, 25);
        _scheduleModeCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        // Item order is significant: indexes 0, 1 and 2 mean daily, interval and custom in
        // UpdateScheduleFields, LoadSchedule, BuildSchedule and OnSaveClick.
        _scheduleModeCombo.Items.AddRange(new object[] { "每日定点", "固定间隔", "自定义" });
        _scheduleModeCombo.SelectedIndex = 0;
        // The handler is attached after SelectedIndex is set, so the initial selection raises no
        // event; the constructor calls UpdateScheduleFields itself at the end.
        _scheduleModeCombo.SelectedIndexChanged += (_, _) => UpdateScheduleFields();

        _hourCombo.Location = new Point(192, 206);
        _hourCombo.Size = new Size(70, 25);
        _hourCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        // Items are "00".."23", so an item's index equals its hour; LoadSchedule depends on this
        // when it selects time.Hours.
        for (var h = 0; h < 24; h++)
            _hourCombo.Items.Add(h.ToString("D2", CultureInfo.InvariantCulture));
        // Index 2 makes the default daily time 02:00.
        _hourCombo.SelectedIndex = 2;

        _colonLabel.Text = ":";
        _colonLabel.AutoSize = true;
        _colonLabel.Location = new Point(268, 210);

        _minuteCombo.Location = new Point(284, 206);
        _minuteCombo.Size = new Size(70, 25);
        _minuteCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        // Items are "00".."59", so an item's index equals its minute. BuildSchedule's two-digit
        // items give zero-padded output, e.g. "02:05".
        for (var m = 0; m < 60; m++)
            _minuteCombo.Items.Add(m.ToString("D2", CultureInfo.InvariantCulture));
        _minuteCombo.SelectedIndex = 0;

        _intervalNumeric.Location = new Point(192, 206);
        _intervalNumeric.Size = new Size(120, 25);
        _intervalNumeric.Minimum = 1;
        // With Maximum at int.MaxValue, the (int) cast in BuildSchedule can't overflow.
        _intervalNumeric.Maximum = int.MaxValue;
        _intervalNumeric.Value = 3600;

        _intervalUnitLabel.Text = "秒";
        _intervalUnitLabel.AutoSize = true;
        _intervalUnitLabel.Location = new Point(318, 210);

        _scheduleCustomText.Location = new Point(192, 206);
        _scheduleCustomText.Size = new Size(338, 25);

        _scheduleHint.AutoSize = false;
        _scheduleHint.Location = new Point(20, 234);
        _scheduleHint.Size = new Size(510, 18);
        _scheduleHint.ForeColor = Color.DimGray;

        _enableDifferentialCheck.AutoSize = true;
        _enableDifferentialCheck.Location = new Point(20, 262);
        _enableDifferentialCheck.Text = "启用「月度完整 + 每日差异」备份";
        _enableDifferentialCheck.CheckedChanged += (_, _) => UpdateStrategyFields();

        _fullDayLabel.Text = "完全备份日(每月)";
        _fullDayLabel.AutoSize = true;
        _fullDayLabel.Location = new Point(300, 263);
        _fullDayCombo.Location = new Point(440, 260);
        _fullDayCombo.Size = new Size(90, 25);
        _fullDayCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        // Only days 1–28 are offered, so the chosen day exists in every month; the selected index
        // is always day − 1.
        for (var d = 1; d <= 28; d++)
            _fullDayCombo.Items.Add(d.ToString(CultureInfo.InvariantCulture));
        _fullDayCombo.SelectedIndex = 0;

        _monthlyFolderCheck.AutoSize = true;
        _monthlyFolderCheck.Location = new Point(20, 290);
        _monthlyFolderCheck.Text = "按 《数据库》/年份/月份 分层存储（本地与百度网盘）";

        var differentialHint = new Label
        {
            Text = "差异备份恢复时需「完整 + 最近一次差异」；首次无完整基线时自动回退为完整备份。",
            AutoSize = false,
            ForeColor = Color.DimGray,
            Location = new Point(20, 314),
            Size = new Size(515, 18),
        };

        var dirLabel = new Label { Text = "本地目录(临时备份输出)", AutoSize = true, Location = new Point(20, 342) };
        _localDirText.Location = new Point(20, 364);
        _localDirText.Size = new Size(430, 25);
        _browseButton.Location = new Point(460, 363);
        _browseButton.Size = new Size(70, 27);
        _browseButton.Text = "浏览…";
        _browseButton.Click += OnBrowseClick;

        var retriesLabel = new Label { Text = "上传重试次数", AutoSize = true, Location = new Point(20, 400) };
        _retriesNumeric.Location = new Point(20, 422);
        _retriesNumeric.Size = new Size(120, 25);
        _retriesNumeric.Minimum = 0;
        _retriesNumeric.Maximum = 100;
        _retriesNumeric.Value = 3;

        var baiduLabel = new Label { Text = "百度网盘目标路径", AutoSize = true, Location = new Point(300, 400) };
        _baiduDirText.Location = new Point(300, 422);
        _baiduDirText.Size = new Size(230, 25);

        _msgLabel.AutoSize = false;
        _msgLabel.Location = new Point(20, 460);
        _msgLabel.Size = new Size(510, 40);
        _msgLabel.ForeColor = Color.DimGray;

        _saveButton.Text = "保存";
        _saveButton.Size = new Size(90, 30);
        _saveButton.Location = new Point(340, 515);
        _saveButton.Click += OnSaveClick;

        _cancelButton.Text = "取消";
        _cancelButton.Size = new Size(90, 30);
        _cancelButton.Location = new Point(440, 515);
        _cancelButton.DialogResult = DialogResult.Cancel;

        Controls.AddRange(new Control[]
        {
            nameLabel, _nameText,
            connLabel, _connText, _buildButton, _testButton,
            dbLabel, _databaseText,
            schedLabel, _scheduleModeCombo, _hourCombo, _colonLabel, _minuteCombo,
            _intervalNumeric, _intervalUnitLabel, _scheduleCustomText, _scheduleHint,
            _enableDifferentialCheck, _fullDayLabel, _fullDayCombo, _monthlyFolderCheck,
            differentialHint,
            dirLabel, _localDirText, _browseButton,
            retriesLabel, _retriesNumeric,
            baiduLabel, _baiduDirText,
            _msgLabel, _saveButton, _cancelButton
        });
        // Enter runs the save checks. Escape or Cancel closes the dialog with DialogResult.Cancel
        // and runs no checks.
        AcceptButton = _saveButton;
        CancelButton = _cancelButton;

        if (existing != null)
        {
            _nameText.Text = existing.Name;
            _connText.Text = existing.ConnectionString;
            _databaseText.Text = existing.Database;
            _localDirText.Text = existing.LocalDir;
            // Clamps the stored count into 0–100 first, because assigning a NumericUpDown Value
            // outside Minimum/Maximum throws. For example, 250 becomes 100 and −1 becomes 0.
            _retriesNumeric.Value = Math.Min(Math.Max(existing.MaxUploadRetries, (int)_retriesNumeric.Minimum),
                (int)_retriesNumeric.Maximum);
            _baiduDirText.Text = existing.BaiduTargetDir;
            _enableDifferentialCheck.Checked = existing.EnableDifferential;
            // Clamps to 1–28 so the index is valid: a stored 31 becomes 28 (index 27), and 0
            // becomes 1 (index 0).
            var day = Math.Min(Math.Max(existing.FullBackupDayOfMonth, 1), 28);
            _fullDayCombo.SelectedIndex = day - 1;
            _monthlyFolderCheck.Checked = existing.UseMonthlyFolders;
            // Changing the mode index here raises SelectedIndexChanged, which already updates the
            // schedule controls.
            LoadSchedule(existing.Schedule);
        }

        // These explicit calls are needed for a new job, where no event has fired yet. Without
        // them, all three schedule control sets stay visible and overlap, and the full-day combo
        // stays enabled.
        UpdateScheduleFields();
        UpdateStrategyFields();
    }

    private void UpdateScheduleFields()
    {
        // Any index other than 0 or 1 gets the custom hint, but only index 2 shows the custom text
        // box.
        var mode = _scheduleModeCombo.SelectedIndex;
        var isDaily = mode == 0;
        var isInterval = mode == 1;
        var isCustom = mode == 2;

        _hourCombo.Visible = isDaily;
        _colonLabel.Visible = isDaily;
        _minuteCombo.Visible = isDaily;
        _intervalNumeric.Visible = isInterval;
        _intervalUnitLabel.Visible = isInterval;
        _scheduleCustomText.Visible = isCustom;
        _scheduleHint.Text = mode switch
        {
            0 => "每天在所选时间触发一次备份（完整或差异由下方策略决定）；同一天该时间最多备份一次。",
            1 => "每隔指定秒数触发一次；首次运行或距上次备份达到间隔后触发。",
            _ => "自定义：每日定点 HH:mm（多个用逗号，如 02:00,14:30），或固定间隔秒数（如 3600）。",
        };
    }

    private void UpdateStrategyFields()
    {
        // This only greys the day controls out; FullBackupDayOfMonth still returns the selected
        // day when differential is off.
        var enabled = _enableDifferentialCheck.Checked;
        _fullDayLabel.Enabled = enabled;
        _fullDayCombo.Enabled = enabled;
    }

    private void LoadSchedule(string? schedule)
    {
        // Null becomes an empty string, which matches neither pattern and ends up as empty custom
        // text.
        schedule = (schedule ?? string.Empty).Trim();
        // A positive integer means interval mode: "3600" selects index 1 with 3600 s. "0",
        // negative numbers and values too large for int fail this test and fall through.
        if (int.TryParse(schedule, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds) && seconds > 0)
        {
            _scheduleModeCombo.SelectedIndex = 1;
            _intervalNumeric.Value = Math.Min(seconds, (int)_intervalNumeric.Maximum);
            return;
        }

        // Exact "hh:mm" input selects daily mode. For example, "14:30" sets hour index 14 and
        // minute index 30. The range check keeps Hours within the combo's 0–23 items.
        if (TimeSpan.TryParseExact(schedule, "hh\\:mm", CultureInfo.InvariantCulture, out var time)
            && time >= TimeSpan.Zero && time < TimeSpan.FromHours(24))
        {
            _scheduleModeCombo.SelectedIndex = 0;
            _hourCombo.SelectedIndex = time.Hours;
            _minuteCombo.SelectedIndex = time.Minutes;
            return;
        }

        _scheduleModeCombo.SelectedIndex = 2;
        // Anything else, such as "02:00,14:30", is kept verbatim as custom text.
        _scheduleCustomText.Text = schedule;
    }

    /// <summary>
    /// This is the inverse of LoadSchedule, so a saved value reopens in the same mode. Daily gives
    /// "HH:mm" from the item strings, interval gives the seconds as an invariant integer, and
    /// custom gives the trimmed text.
    /// </summary>
    private string BuildSchedule() => _scheduleModeCombo.SelectedIndex switch
    {
        0 => $"{_hourCombo.SelectedItem}:{_minuteCombo.SelectedItem}",
        1 => ((int)_intervalNumeric.Value).ToString(CultureInfo.InvariantCulture),
        _ => _scheduleCustomText.Text.Trim(),
    };

    /// <summary>
    /// Checks run in order and stop at the first failure, which shows a red message and leaves the
    /// dialog open. The database name is required only when differential backup is checked.
    /// </summary>
    private void OnSaveClick(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_nameText.Text))
        {
            SetMessage("「配置名称」为必填项。", true);
            return;
        }

        if (string.IsNullOrWhiteSpace(_connText.Text))
        {
            SetMessage("「数据库连接」为必填项。", true);
            return;
        }

        if (_enableDifferentialCheck.Checked && string.IsNullOrWhiteSpace(_databaseText.Text))
        {
            SetMessage("启用差异备份策略时「数据库名称」为必填项。", true);
            return;
        }

        // Daily and interval modes always produce a non-empty schedule, so only custom mode needs
        // this check.
        if (_scheduleModeCombo.SelectedIndex == 2 && string.IsNullOrWhiteSpace(_scheduleCustomText.Text))
        {
            SetMessage("自定义计划不能为空。", true);
            return;
        }

        // Setting DialogResult on a modal form ends ShowDialog with OK, and the caller then reads
        // the properties.
        DialogResult = DialogResult.OK;
        Close();
    }

    private void OnBuildClick(object? sender, EventArgs e)
    {
        // The current text seeds the builder, and `using` disposes it after it closes. The field
        // is replaced only when the builder returns OK.
        using var builder = new ConnectionStringDialog(_connText.Text.Trim());
        if (builder.ShowDialog(this) == DialogResult.OK)
        {
            _connText.Text = builder.ConnectionString;
            SetMessage("已生成连接字符串。", false);
        }
    }

    /// <summary>
    /// Disabling the button keeps a second test from starting while one is in progress.
    /// ConfigureAwait(true) resumes on the UI thread, so the controls can be updated directly after
    /// the await.
    /// </summary>
    private async void OnTestClick(object? sender, EventArgs e)
    {
        _testButton.Enabled = false;
        var original = _testButton.Text;
        _testButton.Text = "测试中…";
        SetMessage("正在测试连接…", false);
        try
        {
            var (success, message) = await SqlConnectionTester.TestAsync(_connText.Text.Trim()).ConfigureAwait(true);
            // On failure the tester's message follows the prefix and is shown in red; on success
            // the message is green.
            SetMessage(success ? "连接成功。" : "连接失败：" + message, !success);
        }
        finally
        {
            // The finally block restores the button's text and enabled state even if TestAsync
            // throws.
            _testButton.Text = original;
            _testButton.Enabled = true;
        }
    }

    private void OnBrowseClick(object? sender, EventArgs e)
    {
        // The folder browser starts at the typed path only when that directory exists; otherwise
        // it opens at its own default.
        if (!string.IsNullOrWhiteSpace(_localDirText.Text) && Directory.Exists(_localDirText.Text))
            _folderDialog.SelectedPath = _localDirText.Text;
        if (_folderDialog.ShowDialog(this) == DialogResult.OK)
            _localDirText.Text = _folderDialog.SelectedPath;
    }

    /// <summary>
    /// Each call replaces the previous message. Errors show in red, and progress or success shows
    /// in green.
    /// </summary>
    private void SetMessage(string text, bool isError)
    {
        _msgLabel.ForeColor = isError ? Color.Firebrick : Color.ForestGreen;
        _msgLabel.Text = text;
    }
}

//修改密码窗体
public sealed class ChangePasswordDialog : Form
{
    /// <summary>
    /// The three password boxes use the system password character so typed text is masked.
    /// </summary>
    private readonly TextBox _currentText = new();
    private readonly TextBox _newText = new();
    private readonly TextBox _confirmText = new();
    private readonly Label _msgLabel = new();
    private readonly Button _okButton = new();
    private readonly Button _cancelButton = new();

    /// <summary>
    /// Both properties return the raw text without trimming, so leading and trailing spaces are
    /// part of the password.
    /// </summary>
    public string CurrentPassword => _currentText.Text;
    public string NewPassword => _newText.Text;

    public ChangePasswordDialog()
    {
        Text = "修改登录密码";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(420, 260);
        Font = new Font("Microsoft YaHei UI", 9F);

        var currentLabel = new Label { Text = "当前密码 *", AutoSize = true, Location = new Point(20, 18) };
        _currentText.Location = new Point(20, 40);
        _currentText.Size = new Size(380, 25);
        _currentText.UseSystemPasswordChar = true;

        var newLabel = new Label { Text = "新密码 *", AutoSize = true, Location = new Point(20, 76) };
        _newText.Location = new Point(20, 98);
        _newText.Size = new Size(380, 25);
        _newText.UseSystemPasswordChar = true;

        var confirmLabel = new Label { Text = "确认新密码 *", AutoSize = true, Location = new Point(20, 134) };
        _confirmText.Location = new Point(20, 156);
        _confirmText.Size = new Size(380, 25);
        _confirmText.UseSystemPasswordChar = true;

        _msgLabel.AutoSize = false;
        _msgLabel.Location = new Point(20, 188);
        _msgLabel.Size = new Size(380, 20);
        _msgLabel.ForeColor = Color.Firebrick;

        _okButton.Text = "确定";
        _okButton.Size = new Size(90, 30);
        _okButton.Location = new Point(200, 215);
        _okButton.Click += OnOkClick;

        _cancelButton.Text = "取消";
        _cancelButton.Size = new Size(90, 30);
        _cancelButton.Location = new Point(300, 215);
        _cancelButton.DialogResult = DialogResult.Cancel;

        Controls.AddRange(new Control[] { currentLabel, _currentText, newLabel, _newText, confirmLabel, _confirmText, _msgLabel, _okButton, _cancelButton });
        AcceptButton = _okButton;
        CancelButton = _cancelButton;
    }

    /// <summary>
    /// Checks run in order and stop at the first failure. The current password must be non-empty
    /// (whitespace is accepted), and the new password must not be blank. The confirmation must
    /// match exactly, case included, and the new password must differ from the current one. The
    /// current password is not verified here; the caller gets both values.
    /// </summary>
    private void OnOkClick(object? sender, EventArgs e)
    {
        if (string.IsNullOrEmpty(_currentText.Text))
        {
            SetError("请输入当前密码。");
            return;
        }

        if (string.IsNullOrWhiteSpace(_newText.Text))
        {
            SetError("新密码不能为空。");
            return;
        }

        if (!string.Equals(_newText.Text, _confirmText.Text, StringComparison.Ordinal))
        {
            SetError("两次输入的新密码不一致。");
            return;
        }

        if (string.Equals(_newText.Text, _currentText.Text, StringComparison.Ordinal))
        {
            SetError("新密码不能与当前密码相同。");
            return;
        }

        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// The label's color stays red from the constructor, so only the text needs replacing.
    /// </summary>
    private void SetError(string message)
    {
        _msgLabel.Text = message;
    }
}
