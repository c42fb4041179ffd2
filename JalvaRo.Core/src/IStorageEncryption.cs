/*
 * Public hook for encrypting and decrypting strings, as a pair of string-to-string methods.
 */
namespace JalvaRo
{
    public interface IStorageEncryption
    {
        string Encrypt(string input);
        string Decrypt(string input);
    }
}
