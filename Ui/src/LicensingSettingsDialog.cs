/*
 * A modal dialog for editing the licensing service's base address, which is the only editable
 * value it returns. It also shows the company name, product code and license key as read-only
 * text, with fallback text when they are blank. OK trims the address and requires an absolute http
 * or https URI before it sets ApiBaseUrl and closes with DialogResult.OK. Callers can also put
 * their own red message in the dialog through the public ShowError.
 */
using Licensing.Models;

namespace Ui;

public sealed class LicensingSettingsDialog : Form
{
    private readonly TextBox _apiBaseUrlTextBox;
    private readonly Label _messageLabel;

    /// <summary>
    /// Set only after OK validation succeeds. It holds the trimmed text as typed, not a normalized
    /// URI.
    /// </summary>
    public string ApiBaseUrl { get; private set; } = string.Empty;

    public LicensingSettingsDialog(LicensingClientConfig current, string? companyName = null)
    {
        // current must not be null. companyName may be null or blank and is only displayed.
        ArgumentNullException.ThrowIfNull(current);

        Text = "授权设置";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(460, 276);

        var formLabel = new Label
        {
            AutoSize = true,
            Location = new Point(16, 18),
            Text = "请配置授权服务的访问地址："
        };

        var apiLabel = new Label
        {
            AutoSize = true,
            Location = new Point(16, 56),
            Text = "服务地址："
        };

        _apiBaseUrlTextBox = new TextBox
        {
            Location = new Point(110, 53),
            Size = new Size(334, 23),
            Text = string.IsNullOrWhiteSpace(current.ApiBaseUrl) ? "https://licensing.example" : current.ApiBaseUrl,
            PlaceholderText = "https://licensing.example"
        };

        var companyLabel = new Label
        {
            AutoSize = true,
            Location = new Point(16, 92),
            Text = "公司名称："
        };

        var companyTextBox = new TextBox
        {
            Location = new Point(110, 89),
            Size = new Size(334, 23),
            Text = string.IsNullOrWhiteSpace(companyName) ? "（未设置 / 未注册）" : companyName,
            ReadOnly = true,
            TabStop = false
        };

        var codeLabel = new Label
        {
            AutoSize = true,
            Location = new Point(16, 128),
            Text = "产品码："
        };

        var codeTextBox = new TextBox
        {
            Location = new Point(110, 125),
            Size = new Size(160, 23),
            Text = string.IsNullOrWhiteSpace(current.ProductCode) ? "DBM" : current.ProductCode,
            ReadOnly = true,
            TabStop = false
        };

        var keyLabel = new Label
        {
            AutoSize = true,
            Location = new Point(16, 164),
            Text = "授权码："
        };

        var keyTextBox = new TextBox
        {
            Location = new Point(110, 161),
            Size = new Size(334, 23),
            Text = string.IsNullOrWhiteSpace(current.LicenseKey) ? "（未注册，请使用「软件注册」录入）" : current.LicenseKey,
            ReadOnly = true,
            TabStop = false
        };

        _messageLabel = new Label
        {
            AutoSize = true,
            ForeColor = Color.Firebrick,
            Location = new Point(16, 196),
            MaximumSize = new Size(428, 0),
            Text = string.Empty
        };

        var okButton = new Button
        {
            Text = "确定",
            Location = new Point(268, 232),
            Size = new Size(80, 32),
            UseVisualStyleBackColor = true
        };
        okButton.Click += OnOkClick;

        var cancelButton = new Button
        {
            Text = "取消",
            DialogResult = DialogResult.Cancel,
            Location = new Point(360, 232),
            Size = new Size(80, 32),
            UseVisualStyleBackColor = true
        };

        Controls.Add(formLabel);
        Controls.Add(apiLabel);
        Controls.Add(_apiBaseUrlTextBox);
        Controls.Add(companyLabel);
        Controls.Add(companyTextBox);
        Controls.Add(codeLabel);
        Controls.Add(codeTextBox);
        Controls.Add(keyLabel);
        Controls.Add(keyTextBox);
        Controls.Add(_messageLabel);
        Controls.Add(okButton);
        Controls.Add(cancelButton);

        AcceptButton = okButton;
        CancelButton = cancelButton;
    }

    /// <summary>
    /// The color is reset each time, so the message always shows in red.
    /// </summary>
    public void ShowError(string message)
    {
        _messageLabel.ForeColor = Color.Firebrick;
        _messageLabel.Text = message;
    }

    private void OnOkClick(object? sender, EventArgs e)
    {
        var baseUrl = _apiBaseUrlTextBox.Text.Trim();

        if (string.IsNullOrEmpty(baseUrl))
        {
            ShowError("服务地址不能为空。");
            return;
        }

        // Relative text fails TryCreate. Absolute URIs with other schemes, such as ftp or file,
        // fail the scheme check.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            ShowError("服务地址必须是合法的绝对地址（以 http:// 或 https:// 开头）。");
            return;
        }

        // The trimmed input is stored rather than uri.ToString(), so a trailing slash or its
        // absence is kept as typed.
        ApiBaseUrl = baseUrl;
        DialogResult = DialogResult.OK;
        Close();
    }
}
