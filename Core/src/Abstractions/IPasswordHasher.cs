/*
 * Contract that hashes a password and checks a password against a stored hash.
 */
namespace Core.Abstractions;

public interface IPasswordHasher
{
    string Hash(string password);

    bool Verify(string password, string storedHash);
}
