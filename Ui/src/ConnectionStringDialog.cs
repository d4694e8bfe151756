/*
 * A modal dialog that builds a SQL Server connection string from separate fields for server, port,
 * authentication mode, credentials, database and certificate trust. The constructor lays out the
 * controls and, when given an existing string, parses it into those fields through
 * TryLoadExisting. It then calls UpdateAuthFields so the credential boxes match the chosen mode.
 * BuildConnectionString turns the current field values back into a string through
 * SqlConnectionStringBuilder, and both the test button and OK use it. OK validates the fields,
 * stores the result in ConnectionString and closes with DialogResult.OK.
 */
namespace Ui;

public sealed class ConnectionStringDialog : Form
{
    private readonly TextBox _serverText = new TextBox();
    private readonly NumericUpDown _portNumeric = new NumericUpDown();
    private readonly ComboBox _authCombo = new ComboBox();
    private readonly TextBox _userText = new TextBox();
    private readonly TextBox _passwordText = new TextBox();
    private readonly TextBox _databaseText = new TextBox();
    private readonly CheckBox _trustCertCheck = new CheckBox();
    private readonly Label _userLabel = new Label();
    private readonly Label _passwordLabel = new Label();
    private readonly Button _testButton = new Button();
    private readonly Label _msgLabel = new Label();
    private readonly Button _okButton = new Button();
    private readonly Button _cancelButton = new Button();

    /// <summary>
    /// Stays empty unless OK passes validation, so callers should read it only after ShowDialog
    /// returns DialogResult.OK.
    /// </summary>
    public string ConnectionString { get; private set; } = string.Empty;

    /// <summary>
    /// A null, empty or whitespace existing string skips parsing and keeps the defaults: SQL
    /// authentication, port 1433 and certificate trust off.
    /// </summary>
    public ConnectionStringDialog(string? existing = null)
    {
        Text = "构建数据库连接";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(520, 360);
        Font = new Font("Microsoft YaHei UI", 9F);

        // 服务器
        var serverLabel = new Label { Text = "服务器地址 / 实例 *", AutoSize = true, Location = new Point(20, 16) };
        _serverText.Location = new Point(20, 38);
        _serverText.Size = new Size(330, 25);
        var serverTip = new Label
        {
            Text = "如：192.168.1.10  或  localhost\\SQLEXPRESS",
            AutoSize = true,
            ForeColor = Color.DimGray,
            Location = new Point(20, 65)
        };

        var portLabel = new Label { Text = "端口", AutoSize = true, Location = new Point(370, 16) };
        _portNumeric.Location = new Point(370, 38);
        _portNumeric.Size = new Size(120, 25);
        _portNumeric.Minimum = 0;
        _portNumeric.Maximum = 65535;
        // BuildConnectionString leaves the port out when it is 1433 or 0, so this default adds no
        // ",port" suffix.
        _portNumeric.Value = 1433;

        // 验证方式
        var authLabel = new Label { Text = "身份验证方式", AutoSize = true, Location = new Point(20, 92) };
        _authCombo.Location = new Point(20, 114);
        _authCombo.Size = new Size(330, 25);
        _authCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        // The item order matters: index 0 is SQL authentication and index 1 is Windows
        // authentication, which is what IsWindowsAuth tests and what TryLoadExisting sets.
        _authCombo.Items.AddRange(new object[] { "SQL Server 身份验证（账号密码）", "Windows 身份验证（集成）" });
        _authCombo.SelectedIndex = 0;
        _authCombo.SelectedIndexChanged += (_, _) => UpdateAuthFields();

        // 用户名
        _userLabel.Text = "用户名";
        _userLabel.AutoSize = true;
        _userLabel.Location = new Point(20, 148);
        _userText.Location = new Point(20, 170);
        _userText.Size = new Size(220, 25);

        _passwordLabel.Text = "密码";
        _passwordLabel.AutoSize = true;
        _passwordLabel.Location = new Point(260, 148);
        _passwordText.Location = new Point(260, 170);
        _passwordText.Size = new Size(230, 25);
        _passwordText.UseSystemPasswordChar = true;

        // 数据库 & 选项
        var dbLabel = new Label { Text = "默认数据库（可选）", AutoSize = true, Location = new Point(20, 204) };
        _databaseText.Location = new Point(20, 226);
        _databaseText.Size = new Size(330, 25);

        _trustCertCheck.Text = "信任服务器证书（自签名证书时勾选）";
        _trustCertCheck.AutoSize = true;
        _trustCertCheck.Location = new Point(20, 260);
        _trustCertCheck.Checked = false;

        // 测试
        _testButton.Text = "测试";
        _testButton.Location = new Point(370, 114);
        _testButton.Size = new Size(120, 27);
        _testButton.Click += OnTestClick;

        // 消息
        _msgLabel.AutoSize = false;
        _msgLabel.Location = new Point(20, 286);
        _msgLabel.Size = new Size(470, 30);
        _msgLabel.ForeColor = Color.DimGray;

        // 按钮
        _okButton.Text = "确定";
        _okButton.Size = new Size(90, 30);
        _okButton.Location = new Point(300, 318);
        _okButton.Click += OnOkClick;

        _cancelButton.Text = "取消";
        _cancelButton.Size = new Size(90, 30);
        _cancelButton.Location = new Point(400, 318);
        // Setting DialogResult on the button closes the form without any handler, and
        // ConnectionString stays empty.
        _cancelButton.DialogResult = DialogResult.Cancel;

        Controls.AddRange(new Control[]
        {
            serverLabel, _serverText,
            serverTip,
            portLabel, _portNumeric,
            authLabel, _authCombo,
            _testButton,
            _userLabel, _userText,
            _passwordLabel, _passwordText,
            dbLabel, _databaseText,
            _trustCertCheck,
            _msgLabel,
            _okButton, _cancelButton
        });

        AcceptButton = _okButton;
        CancelButton = _cancelButton;

        if (!string.IsNullOrWhiteSpace(existing))
        {
            TryLoadExisting(existing);
        }

        // Runs after loading so the enabled state matches the auth mode even when SelectedIndex
        // stays 0 and no change event fires.
        UpdateAuthFields();
    }

    private bool IsWindowsAuth => _authCombo.SelectedIndex == 1;

    private void UpdateAuthFields()
    {
        // The user and password boxes are disabled, not cleared, so their text survives switching
        // modes; BuildConnectionString ignores them in Windows mode.
        var enabled = !IsWindowsAuth;
        _userLabel.Enabled = enabled;
        _userText.Enabled = enabled;
        _passwordLabel.Enabled = enabled;
        _passwordText.Enabled = enabled;
    }

    private void TryLoadExisting(string connectionString)
    {
        try
        {
            // A malformed string throws here, before any field is touched, and the catch keeps
            // every default.
            var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
            var dataSource = builder.DataSource ?? string.Empty;

            // Only the text after the last comma is tried as a port. For example, "db01,1500"
            // gives server "db01" and port 1500, while "localhost\SQLEXPRESS" has no comma and
            // goes whole into the server box.
            var idx = dataSource.LastIndexOf(',');
            if (idx >= 0 && int.TryParse(dataSource[(idx + 1)..].Trim(), out var port))
            {
                _serverText.Text = dataSource[..idx].Trim();
                // NumericUpDown throws for a value outside its range, so the port is clamped
                // first. For example, 70000 becomes 65535.
                _portNumeric.Value = Math.Min(Math.Max(port, (int)_portNumeric.Minimum), (int)_portNumeric.Maximum);
            }
            else
            {
                _serverText.Text = dataSource;
            }

            _authCombo.SelectedIndex = builder.IntegratedSecurity ? 1 : 0;
            _userText.Text = builder.UserID;
            _passwordText.Text = builder.Password;
            _databaseText.Text = builder.InitialCatalog;
            _trustCertCheck.Checked = builder.TrustServerCertificate;
        }
        catch
        {
            // 解析失败时保留默认值。
        }
    }

    private string BuildConnectionString()
    {
        var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder();

        var server = _serverText.Text.Trim();
        var port = (int)_portNumeric.Value;
        // Server "db01" with port 1500 gives "db01,1500". Port 1433 or 0 gives plain "db01".
        builder.DataSource = port > 0 && port != 1433 ? $"{server},{port}" : server;

        if (IsWindowsAuth)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = _userText.Text.Trim();
            // The password is not trimmed, so its leading and trailing spaces are kept, unlike the
            // user name.
            builder.Password = _passwordText.Text;
        }

        var database = _databaseText.Text.Trim();
        // A blank database leaves InitialCatalog unset, so no database name is written into the
        // string.
        if (!string.IsNullOrEmpty(database))
        {
            builder.InitialCatalog = database;
        }

        builder.TrustServerCertificate = _trustCertCheck.Checked;

        return builder.ConnectionString;
    }

    /// <summary>
    /// The Enter key also reaches this handler through AcceptButton. A failed check shows a message
    /// and returns, which keeps the dialog open.
    /// </summary>
    private void OnOkClick(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_serverText.Text))
        {
            SetMessage("「服务器地址 / 实例」为必填项。", isError: true);
            return;
        }

        // The user name is required only for SQL authentication. An empty password is allowed.
        if (!IsWindowsAuth && string.IsNullOrWhiteSpace(_userText.Text))
        {
            SetMessage("SQL Server 身份验证需要填写用户名。", isError: true);
            return;
        }

        ConnectionString = BuildConnectionString();
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// This is an async void event handler. The button is disabled for the whole test so a second
    /// click cannot start another one, and finally restores its text and state even if TestAsync
    /// throws.
    /// </summary>
    private async void OnTestClick(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_serverText.Text))
        {
            SetMessage("请先填写服务器地址再测试。", isError: true);
            return;
        }

        _testButton.Enabled = false;
        var original = _testButton.Text;
        _testButton.Text = "测试中…";
        SetMessage("正在测试连接…", isError: false);

        try
        {
            // The string is built from the fields as they are at click time. It is not saved to
            // ConnectionString; only OK does that.
            var (isSuccess, message) = await SqlConnectionTester.TestAsync(BuildConnectionString());
            SetMessage(isSuccess ? "连接成功。" : "连接失败：" + message, isError: !isSuccess);
        }
        finally
        {
            _testButton.Text = original;
            _testButton.Enabled = true;
        }
    }

    private void SetMessage(string text, bool isError)
    {
        // isError alone picks red for errors and green for other messages, including the
        // in-progress notice.
        _msgLabel.ForeColor = isError ? Color.Firebrick : Color.ForestGreen;
        _msgLabel.Text = text;
    }
}
