/*
 * Collects a licensing service base URL and a license key in a fixed-size modal dialog. Both text
 * boxes start from the constructor arguments, and a null argument becomes empty text. The register
 * button runs OnOkClick, which checks the trimmed input and shows the first problem through
 * ShowError while the dialog stays open. Only input that passes sets ApiBaseUrl and LicenseKey and
 * closes the dialog with OK. Callers report a server rejection with the same ShowError and show
 * the dialog again.
 */
namespace Ui;

/// <summary>
/// 软件注册：录入授权服务地址与授权码；服务端拒绝时调用方用 <see cref="ShowError"/> 提示后再次显示。
/// </summary>
public sealed class RegisterLicenseDialog : Form
{
    private readonly TextBox _apiBaseUrlTextBox;
    private readonly TextBox _licenseKeyTextBox;
    private readonly Label _messageLabel;

    /// <summary>
    /// Stays empty until OnOkClick accepts the input, so read it only after ShowDialog returns OK.
    /// </summary>
    public string ApiBaseUrl { get; private set; } = string.Empty;

    public string LicenseKey { get; private set; } = string.Empty;

    public RegisterLicenseDialog(string? apiBaseUrl, string? licenseKey)
    {
        Text = "软件注册";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(460, 190);

        _apiBaseUrlTextBox = new TextBox { Location = new Point(110, 53), Size = new Size(334, 23), Text = apiBaseUrl ?? string.Empty };
        _licenseKeyTextBox = new TextBox { Location = new Point(110, 89), Size = new Size(334, 23), Text = licenseKey ?? string.Empty };
        _messageLabel = new Label { AutoSize = true, ForeColor = Color.Firebrick, Location = new Point(16, 124), MaximumSize = new Size(428, 0), Text = string.Empty };

        // The register button has no DialogResult, so clicking it or pressing Enter through
        // AcceptButton cannot close the dialog before OnOkClick has checked the input. Cancel sets
        // DialogResult.Cancel and closes at once.
        var okButton = new Button { Text = "注册", Location = new Point(268, 148), Size = new Size(80, 32), UseVisualStyleBackColor = true };
        okButton.Click += OnOkClick;
        var cancelButton = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(360, 148), Size = new Size(80, 32), UseVisualStyleBackColor = true };

        Controls.AddRange(new Control[]
        {
            new Label { AutoSize = true, Location = new Point(16, 18), Text = "请输入授权服务地址与授权码：" },
            new Label { AutoSize = true, Location = new Point(16, 56), Text = "服务地址：" },
            _apiBaseUrlTextBox,
            new Label { AutoSize = true, Location = new Point(16, 92), Text = "授权码：" },
            _licenseKeyTextBox,
            _messageLabel,
            okButton,
            cancelButton,
        });
        AcceptButton = okButton;
        CancelButton = cancelButton;
    }

    /// <summary>
    /// Sets the colour back to Firebrick each time and replaces any earlier message; it neither
    /// closes nor reopens the dialog.
    /// </summary>
    public void ShowError(string message)
    {
        _messageLabel.ForeColor = Color.Firebrick;
        _messageLabel.Text = message;
    }

    private void OnOkClick(object? sender, EventArgs e)
    {
        var baseUrl = _apiBaseUrlTextBox.Text.Trim();
        var key = _licenseKeyTextBox.Text.Trim();
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            ShowError("服务地址必须是合法的绝对地址（以 http:// 或 https:// 开头）。");
            return;
        }

        // The key has already been trimmed, so a key made only of spaces is rejected here.
        if (string.IsNullOrEmpty(key))
        {
            ShowError("授权码不能为空。");
            return;
        }

        // The trimmed values are stored, not the raw text of the boxes.
        ApiBaseUrl = baseUrl;
        LicenseKey = key;
        DialogResult = DialogResult.OK;
        Close();
    }
}
