/*
 * Edits one mirror monitoring target: name, connection string, polling interval and an optional
 * comma-separated database list, prefilled when an existing MirrorTarget is passed. The connection
 * string can be built with ConnectionStringDialog or checked with SqlConnectionTester, and both
 * report through the shared message label. Saving only requires a non-blank name and connection
 * string, then closes with OK. Callers read the results from the public properties, which trim the
 * live control text.
 */
using Core.Configuration;

namespace Ui;

/// <summary>
/// 镜像监控目标配置窗口。保存前校验必填项，结果通过公开属性提供给调用方。
/// </summary>
public sealed class MirrorTargetDialog : Form
{
    private readonly TextBox _nameText = new();
    private readonly TextBox _connText = new();
    private readonly Button _buildButton = new();
    private readonly NumericUpDown _pollNumeric = new();
    private readonly TextBox _monitoredDbText = new();
    private readonly Button _testButton = new();
    private readonly Label _msgLabel = new();
    private readonly Button _saveButton = new();
    private readonly Button _cancelButton = new();

    /// <summary>
    /// Read these after ShowDialog returns OK; each reads the control's current text, trimmed.
    /// </summary>
    public string TargetName => _nameText.Text.Trim();
    public string ConnectionString => _connText.Text.Trim();
    /// <summary>
    /// The cast cannot overflow because the control is limited to 1..86400 and shows no decimal
    /// places.
    /// </summary>
    public int PollingIntervalSeconds => (int)_pollNumeric.Value;
    public string MonitoredDatabases => _monitoredDbText.Text.Trim();

    public MirrorTargetDialog(Core.Configuration.MirrorTarget? existing = null)
    {
        Text = existing == null ? "添加镜像监控配置" : "编辑镜像监控配置";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(560, 360);
        Font = new Font("Microsoft YaHei UI", 9f);

        var nameLabel = new Label { Text = "配置名称 *", AutoSize = true, Location = new Point(20, 16) };
        _nameText.Location = new Point(20, 38); _nameText.Size = new Size(510, 25);

        var connLabel = new Label { Text = "连接字符串 *", AutoSize = true, Location = new Point(20, 72) };
        _connText.Location = new Point(20, 94); _connText.Size = new Size(350, 25);
        _buildButton.Location = new Point(378, 93); _buildButton.Size = new Size(70, 27); _buildButton.Text = "构建…"; _buildButton.Click += OnBuildClick;
        _testButton.Location = new Point(460, 93); _testButton.Size = new Size(70, 27); _testButton.Text = "测试"; _testButton.Click += OnTestClick;

        var pollLabel = new Label { Text = "轮询间隔（秒）", AutoSize = true, Location = new Point(20, 130) };
        _pollNumeric.Location = new Point(20, 152); _pollNumeric.Size = new Size(120, 25);
        // The range runs from one second up to 86400 seconds (24 hours); new targets start at 30.
        _pollNumeric.Minimum = 1;
        _pollNumeric.Maximum = 86400;
        _pollNumeric.Value = 30;

        var monLabel = new Label { Text = "监控数据库名称", AutoSize = true, Location = new Point(20, 186) };
        _monitoredDbText.Location = new Point(20, 208); _monitoredDbText.Size = new Size(510, 25);
        var monHint = new Label
        {
            Text = "留空=仅监控该实例上已配置镜像的库；填写后将逐个校验，未配置镜像/镜像已关闭的库会告警（多个用逗号分隔）。",
            AutoSize = false, ForeColor = Color.DimGray, Location = new Point(20, 234), Size = new Size(515, 32)
        };

        _msgLabel.AutoSize = false; _msgLabel.Location = new Point(20, 270); _msgLabel.Size = new Size(510, 30); _msgLabel.ForeColor = Color.DimGray;

        // The save button has no DialogResult of its own, so a failed validation keeps the dialog
        // open; OnSaveClick sets OK only after the checks pass.
        _saveButton.Text = "保存"; _saveButton.Size = new Size(90, 30); _saveButton.Location = new Point(340, 315); _saveButton.Click += OnSaveClick;
        _cancelButton.Text = "取消"; _cancelButton.Size = new Size(90, 30); _cancelButton.Location = new Point(440, 315); _cancelButton.DialogResult = DialogResult.Cancel;

        Controls.AddRange(new Control[] { nameLabel, _nameText, connLabel, _connText, _buildButton, _testButton, pollLabel, _pollNumeric, monLabel, _monitoredDbText, monHint, _msgLabel, _saveButton, _cancelButton });
        AcceptButton = _saveButton;
        CancelButton = _cancelButton;

        if (existing != null)
        {
            _nameText.Text = existing.Name;
            _connText.Text = existing.ConnectionString;
            // NumericUpDown.Value throws outside Minimum..Maximum, so a stored value is clamped
            // first: 0 becomes 1 and 100000 becomes 86400.
            _pollNumeric.Value = Math.Min(Math.Max(existing.PollingIntervalSeconds, (int)_pollNumeric.Minimum), (int)_pollNumeric.Maximum);
            _monitoredDbText.Text = existing.MonitoredDatabases;
        }
    }

    private void OnSaveClick(object? sender, EventArgs e)
    {
        // IsNullOrWhiteSpace rejects whitespace-only input, which would otherwise reach callers as
        // an empty string after the properties trim it.
        if (string.IsNullOrWhiteSpace(_nameText.Text)) { SetMessage("「配置名称」为必填项。", true); return; }
        if (string.IsNullOrWhiteSpace(_connText.Text)) { SetMessage("「连接字符串」为必填项。", true); return; }
        DialogResult = DialogResult.OK;
        Close();
    }

    private void OnBuildClick(object? sender, EventArgs e)
    {
        // The current text is passed in as a starting point. The field is overwritten only when
        // the builder returns OK, and the builder is disposed afterwards.
        using (var dlg = new ConnectionStringDialog(_connText.Text.Trim()))
        {
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                _connText.Text = dlg.ConnectionString;
                SetMessage("已生成连接字符串。", false);
            }
        }
    }

    /// <summary>
    /// The button is disabled during the await so tests cannot overlap; finally restores its text
    /// and state even if TestAsync throws.
    /// </summary>
    private async void OnTestClick(object? sender, EventArgs e)
    {
        _testButton.Enabled = false;
        var originalText = _testButton.Text;
        _testButton.Text = "测试中…";
        SetMessage("正在测试连接…", false);

        try
        {
            // TestAsync yields a success flag plus a message, and only a failure shows that
            // message.
            var (ok, message) = await SqlConnectionTester.TestAsync(_connText.Text.Trim());
            SetMessage(ok ? "连接成功。" : "连接失败：" + message, !ok);
        }
        finally
        {
            _testButton.Text = originalText;
            _testButton.Enabled = true;
        }
    }

    /// <summary>
    /// isError picks red for validation or connection failures and green for progress and success
    /// messages.
    /// </summary>
    private void SetMessage(string text, bool isError)
    {
        _msgLabel.ForeColor = isError ? Color.Firebrick : Color.ForestGreen;
        _msgLabel.Text = text;
    }
}
