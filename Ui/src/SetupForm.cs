/*
 * First-run dialog that collects a startup passphrase, typed twice, and a maximum number of
 * attempts from 1 to 100, defaulting to 5. OnOkClick first rejects an empty passphrase and then a
 * mismatch, reports each in the red label and keeps the dialog open. Password and MaxAttempts are
 * set, and the dialog closes with OK, only after both checks pass. If the user cancels, Password
 * stays empty and MaxAttempts stays 0.
 */
namespace Ui;

/// <summary>
/// 首次启动向导：设置启动口令（输入两次）与最大认证尝试次数。
/// </summary>
public sealed class SetupForm : Form
{
    private readonly TextBox _passwordText = new() { Location = new Point(130, 50), Size = new Size(230, 23), PasswordChar = '*' };
    private readonly TextBox _confirmText = new() { Location = new Point(130, 84), Size = new Size(230, 23), PasswordChar = '*' };
    /// <summary>
    /// The control's Minimum and Maximum keep MaxAttempts within 1..100, so OnOkClick needs no
    /// range check of its own.
    /// </summary>
    private readonly NumericUpDown _maxAttemptsNumeric = new() { Location = new Point(130, 118), Size = new Size(80, 23), Minimum = 1, Maximum = 100, Value = 5 };
    private readonly Label _messageLabel = new() { AutoSize = true, ForeColor = Color.Firebrick, Location = new Point(16, 152), MaximumSize = new Size(350, 0) };

    public string Password { get; private set; } = string.Empty;

    public int MaxAttempts { get; private set; }

    public SetupForm()
    {
        Text = "首次启动设置";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(384, 226);

        // The button has no DialogResult, so a failed check in OnOkClick can keep the dialog open.
        var okButton = new Button { Text = "确定", Location = new Point(204, 184), Size = new Size(75, 28), UseVisualStyleBackColor = true };
        okButton.Click += OnOkClick;
        var cancelButton = new Button { Text = "取消", Location = new Point(285, 184), Size = new Size(75, 28), UseVisualStyleBackColor = true, DialogResult = DialogResult.Cancel };

        Controls.AddRange(new Control[]
        {
            new Label { AutoSize = true, Location = new Point(16, 16), Text = "首次使用，请设置启动口令（用于登录与加密配置）：" },
            new Label { AutoSize = true, Location = new Point(16, 53), Text = "启动口令：" },
            _passwordText,
            new Label { AutoSize = true, Location = new Point(16, 87), Text = "再次输入：" },
            _confirmText,
            new Label { AutoSize = true, Location = new Point(16, 121), Text = "最大尝试次数：" },
            _maxAttemptsNumeric,
            _messageLabel,
            okButton,
            cancelButton,
        });
        AcceptButton = okButton;
        CancelButton = cancelButton;
    }

    private void OnOkClick(object? sender, EventArgs e)
    {
        // The passphrase is not trimmed. A passphrase made only of spaces is accepted, and leading
        // or trailing spaces become part of it.
        if (string.IsNullOrEmpty(_passwordText.Text))
        {
            _messageLabel.Text = "启动口令不能为空。";
            return;
        }

        if (_passwordText.Text != _confirmText.Text)
        {
            _messageLabel.Text = "两次输入的口令不一致。";
            // On a mismatch only the confirmation box is selected and focused, so the user retypes
            // that entry while the first one is kept.
            _confirmText.SelectAll();
            _confirmText.Focus();
            return;
        }

        Password = _passwordText.Text;
        // NumericUpDown.Value is a decimal. The control's bounds keep it small enough for the int
        // cast.
        MaxAttempts = (int)_maxAttemptsNumeric.Value;
        DialogResult = DialogResult.OK;
        Close();
    }
}
