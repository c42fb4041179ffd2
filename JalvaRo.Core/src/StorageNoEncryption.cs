/*
 * Implements the storage encryption as a pass-through: both methods return their input unchanged.
 */
namespace JalvaRo
{
    internal class StorageNoEncryption : IStorageEncryption
    {
        public string Encrypt(string input)
        {
            return input;
        }

        public string Decrypt(string input)
        {
            return input;
        }
    }
}
