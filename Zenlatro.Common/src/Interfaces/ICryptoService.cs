using System.IO;

namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// Cryptography Service
    /// </summary>
    public interface ICryptoService
    {
        /// <summary>
        /// Crypto operation progress event
        /// </summary>
        event CryptoProgressEvent CryptoProgressEvent;

        /// <summary>
        /// Encrypt File
        /// </summary>
        /// <param name="inputFile"></param>
        /// <param name="outputFile"></param>
        void EncryptFile(string inputFile, string outputFile);

        /// <summary>
        /// Decrypt File
        /// </summary>
        /// <param name="inputFile"></param>
        /// <param name="outputFile"></param>
        void DecryptFile(string inputFile, string outputFile);

        /// <summary>
        /// Decrypt file and save it as memory stram
        /// </summary>
        /// <param name="inputFile">encrypted file path</param>
        MemoryStream DecryptAsStream(string inputFile);

        /// <summary>
        /// Encrypt With Salt
        /// </summary>
        /// <param name="plainText"></param>
        /// <param name="salt"></param>
        string Encrypt(string plainText, string salt);

        /// <summary>
        /// Decrypt With Salt
        /// </summary>
        /// <param name="cipherText"></param>
        /// <param name="salt"></param>
        string Decrypt(string cipherText, string salt);

        /// <summary>
        /// Generate random key
        /// </summary>
        /// <param name="count">Number of bytes in random key</param>
        /// <returns></returns>
        byte[] GenerateRandomBytes(int count = 0);
    }
}
