/*
 * Contract that checks an entered password and decides, from a count of failed attempts, whether
 * to terminate.
 */
using Core.Domain;

namespace Core.Abstractions;

public interface IAuthGate
{
    AuthResult Verify(string inputPassword);

    bool ShouldTerminate(int failedAttempts);
}
