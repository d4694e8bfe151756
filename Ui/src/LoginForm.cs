/*
 * Runs a modal password prompt that checks each OK click against the injected gate. On success it
 * keeps the typed password and closes with OK. Each failure is counted on the form and its message
 * is shown, and then the gate decides whether to close with Abort. Cancel closes through the
 * Cancel result set in the designer. Callers read DialogResult and the public properties after the
 * dialog returns.
 */
using Core.Abstractions;
using Core.Domain;

namespace Ui;

/// <summary>
/// 软件启动认证窗体，仅接收口令。
/// <para>
/// 通过构造注入的 <see cref="IAuthGate"/> 执行校验；
/// 累计失败次数在本窗体内维护，调用方可读取
/// <see cref="FailedAttempts"/> 与 <see cref="TerminatedByMaxAttempts"/>
/// 决定后续处理。
/// </para>
/// </summary>
public partial class LoginForm : Form
{
    private readonly IAuthGate _authGate;

    /// <summary>已累计的失败认证次数。</summary>
    public int FailedAttempts { get; private set; }

    /// <summary>校验通过后保存的口令；未通过校验时为 <see cref="string.Empty"/>。</summary>
    public string VerifiedPassword { get; private set; } = string.Empty;

    /// <summary>本窗体是否因累计失败达到上限而强制结束。</summary>
    public bool TerminatedByMaxAttempts { get; private set; }

    public LoginForm(IAuthGate authGate)
    {
        ArgumentNullException.ThrowIfNull(authGate);
        _authGate = authGate;
        InitializeComponent();
    }

    private void OnOkClick(object? sender, EventArgs e)
    {
        var password = _passwordTextBox.Text;
        var result = _authGate.Verify(password);
        if (result.Success)
        {
            VerifiedPassword = password;
            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        // The count goes up before ShouldTerminate is called, so the gate sees the total including
        // this attempt. For example, the first failure passes 1.
        FailedAttempts++;
        _messageLabel.Text = result.ErrorMessage ?? "密码错误。";
        // Selecting the old text lets the next attempt be typed straight over it.
        _passwordTextBox.SelectAll();
        _passwordTextBox.Focus();

        if (_authGate.ShouldTerminate(FailedAttempts))
        {
            TerminatedByMaxAttempts = true;
            DialogResult = DialogResult.Abort;
            Close();
        }
    }
}
