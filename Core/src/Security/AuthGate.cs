/*
 * Checks a startup password against the stored hash and counts failures on this instance. The
 * count becomes a remaining-attempts figure for messages.
 */
using Core.Abstractions;
using Core.Configuration;
using Core.Domain;

namespace Core.Security;

/// <summary>
/// 启动口令校验：对照 <see cref="AuthConfig.PasswordHash"/> 校验，失败时给出剩余次数；
/// 累计失败达到 <see cref="AuthConfig.MaxAttempts"/> 即应结束程序。
/// </summary>
public sealed class AuthGate : IAuthGate
{
    private readonly AuthConfig _auth;
    private readonly IPasswordHasher _hasher;
    private int _failed;

    public AuthGate(AuthConfig auth, IPasswordHasher hasher)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _hasher = hasher ?? throw new ArgumentNullException(nameof(hasher));
    }

    public AuthResult Verify(string inputPassword)
    {
        if (string.IsNullOrEmpty(_auth.PasswordHash))
        {
            // With no hash configured, nothing is counted and FirstRun tells the caller to set a
            // password.
            return new AuthResult(false, "尚未设置口令。", Remaining(), FirstRun: true);
        }

        if (!string.IsNullOrEmpty(inputPassword) && _hasher.Verify(inputPassword, _auth.PasswordHash))
        {
            return new AuthResult(true, null, Remaining());
        }

        // An empty input counts as a failure without calling the hasher, and the counter is never
        // reset, even after a success.
        _failed++;
        var remaining = Remaining();
        return new AuthResult(false, remaining > 0 ? $"口令错误，还可尝试 {remaining} 次。" : "口令错误，已达最大尝试次数。", remaining);
    }

    public bool ShouldTerminate(int failedAttempts) => failedAttempts >= _auth.MaxAttempts;

    /// <summary>
    /// Clamped at zero; for example MaxAttempts 3 after 2 failures gives 1, and after 4 failures
    /// gives 0.
    /// </summary>
    private int Remaining() => Math.Max(0, _auth.MaxAttempts - _failed);
}
