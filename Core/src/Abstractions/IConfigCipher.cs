/*
 * Contract for string encryption and decryption, each keyed by a caller-supplied passphrase.
 */
namespace Core.Abstractions;

public interface IConfigCipher
{
    string Encrypt(string plaintext, string passphrase);

    string Decrypt(string ciphertext, string passphrase);
}
