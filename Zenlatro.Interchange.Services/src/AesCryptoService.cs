/*
 * Encrypts and decrypts files and short strings with AES-256 under a key derived by PBKDF2 from
 * the secret that KeyVaultResolver returns. EncryptFile writes a plain 32-byte header of two
 * random 16-byte values, then one encrypted block holding the plaintext length and a fixed tag,
 * then the file data. DecryptFile and DecryptAsStream read that layout back, check the tag and the
 * length, and send the plaintext to a file or to a rewound MemoryStream. Encrypt and Decrypt work
 * on Base64 strings, either skipping encryption when AppSettings turns it off or using a
 * salt-derived key with a random IV stored in the output. Both factory helpers share the same
 * PBKDF2 derivation, and GenerateRandomBytes draws from one shared generator field.
 */
using Zenlatro.Common;
using Zenlatro.Common.Exceptions;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Utilities;
using static Zenlatro.Logging.TraceEvents;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Zenlatro.Interchange.Services {
    public class AesCryptoService : ICryptoService {
        /// <summary>
        /// Both the AES IV and the PBKDF2 salt are 16 bytes, which is also the AES block size that
        /// the format check in Decrypt relies on.
        /// </summary>
        private const int IvAndSaltSize = 16;
        private readonly RandomNumberGenerator _rand = new RNGCryptoServiceProvider();
        /// <summary>
        /// Written encrypted right after the length in every file; when the decrypted value
        /// differs, the decrypt methods reject the input as corrupted.
        /// </summary>
        private const ulong FcTag = 18158797384510146255UL;
        /// <summary>
        /// Files are read, encrypted and reported in 131,072-byte chunks, and the decrypt methods
        /// split the stored length into whole chunks of this size plus a remainder.
        /// </summary>
        private const int BufferSize = 128 * 1024;
        // Leads a string encrypted with a random IV: one byte, then the IV, then the ciphertext. Its length is
        // then one past a whole number of blocks, which tells it from the older strings (IV derived from the
        // secret and salt), whose length is whole blocks.
        private const byte RandomIvFormat = 1;

        /// <summary>
        /// This event is raised  to post the encryption progress.
        /// </summary>
        public event CryptoProgressEvent CryptoProgressEvent;

        /// <summary>
        /// Encrypted the provide file, password is the secret from Key Vault or the one defined in the AppSettings
        /// </summary>
        /// <param name="inputFile"></param>
        /// <param name="outputFile"></param>
        public void EncryptFile(string inputFile, string outputFile) {
            try {
                using (FileStream fsCrypt = File.OpenRead(inputFile))
                using (FileStream fsOut = File.Create(outputFile)) {
                    var length = fsCrypt.Length;
                    var buffer = new byte[BufferSize];
                    var readSize = 0;
                    //Create random salt
                    var salt = GenerateRandomBytes(IvAndSaltSize);
                    // This array becomes the PBKDF2 salt passed to CreateRijndael, while the array
                    // named salt is assigned as the AES IV below.
                    var iv = GenerateRandomBytes(IvAndSaltSize);
                    //Create AES algorithm with 256 key derived from a Password and Salt
                    var myRijndael = CreateRijndael(KeyVaultResolver.GetSecret(), iv);
                    //Write the salt and iv at the beginning of the outputfile without encrypting
                    myRijndael.IV = salt;
                    // The header therefore holds the AES IV in its first 16 bytes and the key salt
                    // in the next 16, the order DecryptFile reads them in.
                    fsOut.Write(salt, 0, salt.Length);
                    fsOut.Write(iv, 0, iv.Length);
                    //Begin encrypting

                    using (var cs = new CryptoStream(fsOut, myRijndael.CreateEncryptor(), CryptoStreamMode.Write)) {
                        // Write the file length at the beginning of CryptoStream
                        BinaryWriter writer = new BinaryWriter(cs);
                        // Length plus tag make 16 bytes, exactly one AES block, encrypted ahead of
                        // the data; length is the plaintext size, which tells the decrypt methods
                        // how many bytes to read back.
                        writer.Write(length);
                        // Write file TAG 
                        writer.Write(value: FcTag);
                        while (true) {
                            var back = fsCrypt.Read(buffer, 0, buffer.Length);
                            if (back == 0) {
                                break;
                            }

                            cs.Write(buffer, 0, back);
                            readSize += back;

                            // Progress counts plaintext bytes, so a 300,000-byte file reports
                            // 131,072, then 262,144, then 300,000.
                            CryptoProgressEvent?.Invoke(CryptoMode.ENCRYPT, length, readSize);
                        }
                        cs.Flush();
                        // Closing the CryptoStream writes the final PKCS7-padded block; the output
                        // file is complete only after this.
                        cs.Close();
                    }
                }
            } catch (System.Exception e) {
                Log.Error(e);
                // The exception is logged and rethrown unchanged, and any partly written output
                // file is left in place.
                throw;
            }
        }

        /// <summary>
        /// Decrypted the encrypted file using AES and SALT and 1000 Iteration.It is assumed IV and SALT is appended to the encrypted data. See the Class 
        /// Encrypt method.
        /// </summary>
        /// <param name="inputFile"></param>
        /// <param name="outputFile"></param>
        public void DecryptFile(string inputFile, string outputFile) {
            try {
                using (FileStream fsCrypt = File.OpenRead(inputFile))
                using (FileStream fsOut = File.Create(outputFile)) {
                    int length = (int)fsCrypt.Length;
                    byte[] buffer = new byte[BufferSize];
                    // Starts at 32 to count the plain header, so progress is measured against
                    // length, the size of the whole encrypted file.
                    int totalBytesRead = 32;
                    long readSize = 0;
                    // Read iv
                    byte[] iv = new byte[IvAndSaltSize];
                    // The first 16 bytes are the AES IV and the next 16 the PBKDF2 salt, matching
                    // what EncryptFile wrote.
                    fsCrypt.Read(iv, 0, IvAndSaltSize);
                    // Read salt from the file
                    byte[] salt = new byte[IvAndSaltSize];
                    fsCrypt.Read(salt, 0, IvAndSaltSize);
                    // Create AES algorithm with 256 key and IV derived from a Password,IV and iteration.
                    var myRijndael = CreateRijndael(KeyVaultResolver.GetSecret(), salt);
                    myRijndael.IV = iv;
                    long fileLength = -1;
                    // The decryptor reads from fsCrypt's current position, which is just past the
                    // 32-byte header.
                    using (var cs = new CryptoStream(fsCrypt, myRijndael.CreateDecryptor(), CryptoStreamMode.Read)) {
                        BinaryReader reader = new BinaryReader(cs);
                        // Read original file length
                        fileLength = reader.ReadInt64();
                        // Read file tag
                        var fileTag = reader.ReadUInt64();
                        // A wrong secret, or a file not produced by EncryptFile, almost always
                        // decrypts the header to other bytes, so this stops before any data
                        // reaches the output.
                        if (FcTag != fileTag) {
                            // Invalid encrypted file.
                            throw new CryptoException("File corrupted!");
                        }

                        // Example: a stored length of 300,000 gives 2 full reads of 131,072 bytes
                        // and a leftover read of 37,856 bytes.
                        var loops = fileLength / BufferSize;
                        var leftover = fileLength % BufferSize;

                        int back;
                        for (int i = 0; i < loops; i++) {
                            back = cs.Read(buffer, 0, buffer.Length);

                            fsOut.Write(buffer, 0, back);
                            totalBytesRead += back;
                            readSize += back;

                            CryptoProgressEvent?.Invoke(CryptoMode.ENCRYPT, length, totalBytesRead);
                        }

                        if (leftover > 0) {
                            back = cs.Read(buffer, 0, (int)leftover);
                            fsOut.Write(buffer, 0, back);
                            totalBytesRead += back;
                            readSize += back;

                            CryptoProgressEvent?.Invoke(CryptoMode.ENCRYPT, length, totalBytesRead);
                        }

                        fsOut.Flush();
                        fsOut.Close();
                    }

                    // A read that comes back short, as from a truncated file, leaves readSize
                    // below fileLength; by then the output file has already been closed with the
                    // partial data.
                    if (readSize != fileLength) {
                        throw new CryptoException("File size mismatched.");
                    }
                }
            } catch (Exception e) {
                Log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Salt, not entirely supported for now!
        /// </summary>
        /// <param name="plainText"></param>
        /// <param name="salt"></param>
        /// <returns></returns>
        public string Encrypt(string plainText, string salt) {
            try {
                // With encryption disabled the string only goes through Base64Encode, and Decrypt
                // mirrors this with Base64Decode.
                if (!AppSettings.IsClientSecretEncryptionEnabled) {
                    return plainText.Base64Encode();
                }

                MemoryStream outputStream = new MemoryStream();
                // A null or empty salt becomes 16 zero bytes; otherwise its ASCII bytes are the
                // PBKDF2 salt, and Rfc2898DeriveBytes rejects a salt shorter than 8 bytes.
                byte[] saltBytes = string.IsNullOrEmpty(salt) ? new byte[IvAndSaltSize] : Encoding.ASCII.GetBytes(salt);
                var myRijndael = CreateRijndaelWithKeyAndIv(KeyVaultResolver.GetSecret(), saltBytes);
                // The IV derived from the secret and salt is replaced by a random one, so
                // encrypting the same text twice gives different output.
                myRijndael.IV = GenerateRandomBytes(IvAndSaltSize);
                // The layout is format byte, then 16-byte IV, then ciphertext. A 5-character text
                // encrypts to one 16-byte block, so 33 bytes are encoded.
                outputStream.WriteByte(RandomIvFormat);
                outputStream.Write(myRijndael.IV, 0, IvAndSaltSize);
               
                using (CryptoStream cs = new CryptoStream(outputStream, myRijndael.CreateEncryptor(), CryptoStreamMode.Write)) {
                    // StreamWriter writes UTF-8, and disposing it disposes the CryptoStream, which
                    // writes the final padded block before the bytes are read out.
                    using (StreamWriter sw = new StreamWriter(cs)) {
                        sw.Write(plainText);
                    }
                }

                // ToArray still works after the disposed CryptoStream has closed the MemoryStream.
                return Convert.ToBase64String(outputStream.ToArray());
            } catch (System.Exception e) {
                Log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// It decrypted using the Azure KeyVault Secret or AppSettings.UnSecuredSecretKey. Secret takes 
        /// Precedence over unsecured key
        /// </summary>
        /// <param name="cipherText"></param>
        /// <param name="salt"></param>
        /// <returns></returns>
        public string Decrypt(string cipherText, string salt) {
            try {
                if (!AppSettings.IsClientSecretEncryptionEnabled) {
                    return cipherText.Base64Decode();
                }

                // This must give the same salt bytes Encrypt used; the key always comes from this
                // salt, while the derived IV is kept only for strings in the older format.
                byte[] saltBytes = string.IsNullOrEmpty(salt) ? new byte[IvAndSaltSize] : Encoding.ASCII.GetBytes(salt);
                var myRijndael = CreateRijndaelWithKeyAndIv(KeyVaultResolver.GetSecret(), saltBytes);
               
                byte[] cipherBytes = Convert.FromBase64String(cipherText);
                string plainText;
                int offset = 0;
                // Length and first byte must both match: 33 bytes modulo 16 is 1, while an older
                // string of whole blocks, such as 32 bytes, gives 0 and keeps the derived IV.
                if (cipherBytes.Length % IvAndSaltSize == 1 && cipherBytes[0] == RandomIvFormat) {
                    byte[] iv = new byte[IvAndSaltSize];
                    Array.Copy(cipherBytes, 1, iv, 0, IvAndSaltSize);
                    myRijndael.IV = iv;
                    offset = 1 + IvAndSaltSize;
                }

                // Reads the ciphertext after the skipped prefix; offset stays 0 for older strings,
                // so all of their bytes are decrypted.
                using (MemoryStream inputStream = new MemoryStream(cipherBytes, offset, cipherBytes.Length - offset))
                using (CryptoStream cryptoStream = new CryptoStream(inputStream, myRijndael.CreateDecryptor(), CryptoStreamMode.Read)) {
                    using (StreamReader sr = new StreamReader(cryptoStream)) {
                        // A wrong key or salt usually surfaces here as a padding
                        // CryptographicException, which the catch logs and rethrows.
                        plainText = sr.ReadToEnd();
                    }
                }

                return plainText;
            } catch (Exception ex) {
                Log.Error("cyberText:" + cipherText + "; salt:" + salt, ex);
                throw;
            }
        }


        /// <summary>
        /// Uses the same header, tag and length checks as DecryptFile, but the whole plaintext is
        /// held in memory, and the caller receives the stream and is responsible for disposing it.
        /// </summary>
        public MemoryStream DecryptAsStream(string inputFile) {
            MemoryStream outputStream = new MemoryStream();
            try {
                using (FileStream fsCrypt = File.OpenRead(inputFile)) {
                    int length = (int)fsCrypt.Length;
                    byte[] buffer = new byte[BufferSize];
                    int totalBytesRead = 32;
                    int readSize = 0;
                    byte[] iv = new byte[IvAndSaltSize];
                    fsCrypt.Read(iv, 0, IvAndSaltSize);
                    // Read salt from the file
                    byte[] salt = new byte[IvAndSaltSize];
                    fsCrypt.Read(salt, 0, IvAndSaltSize);
                    var myRijndael = CreateRijndael(KeyVaultResolver.GetSecret(), salt);
                    myRijndael.IV = iv;
                    long fileLength = -1;
                    using (var cs = new CryptoStream(fsCrypt, myRijndael.CreateDecryptor(), CryptoStreamMode.Read)) {
                        BinaryReader reader = new BinaryReader(cs);
                        // Read original file length
                        fileLength = reader.ReadInt64();
                        // Read file tag
                        var fileTag = reader.ReadUInt64();
                        if (FcTag != fileTag) {
                            throw new CryptoException("File corrupted!");
                        }

                        var loops = fileLength / BufferSize;
                        var leftover = fileLength % BufferSize;
                        int back = -1;
                        for (int i = 0; i < loops; i++) {
                            back = cs.Read(buffer, 0, buffer.Length);
                            outputStream.Write(buffer, 0, back);
                            totalBytesRead += back;
                            readSize += back;
                            CryptoProgressEvent?.Invoke(CryptoMode.ENCRYPT, length, totalBytesRead);
                        }

                        if (leftover > 0) {
                            back = cs.Read(buffer, 0, (int)leftover);
                            outputStream.Write(buffer, 0, back);
                            totalBytesRead += back;
                            readSize += back;
                            CryptoProgressEvent?.Invoke(CryptoMode.ENCRYPT, length, totalBytesRead);
                        }

                        outputStream.Flush();
                    }

                    if (readSize != fileLength) {
                        throw new CryptoException("File size mismatched");
                    }
                }

                // Rewound so the caller reads from the first plaintext byte.
                outputStream.Position = 0;
                return outputStream;
            } catch (Exception e) {
                Log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Derives only the 32-byte key, using PBKDF2 with the library's default 1000 iterations;
        /// each caller sets the IV itself before creating an encryptor or decryptor.
        /// </summary>
        private static RijndaelManaged CreateRijndael(string password, byte[] salt) {
            var key = new Rfc2898DeriveBytes(password, salt);
            return new RijndaelManaged
            {
                KeySize = 256,
                Key = key.GetBytes(256 / 8),
                Padding = PaddingMode.PKCS7,
            };
        }

        private static RijndaelManaged CreateRijndaelWithKeyAndIv(string password, byte[] salt) {
            // Generate Key and IV from the password + salt
            var key = new Rfc2898DeriveBytes(password, salt);

            RijndaelManaged algorithm = new RijndaelManaged
            {
                KeySize = 256
            };
            algorithm.Key = key.GetBytes(algorithm.KeySize / 8);
            // The IV takes the next 16 PBKDF2 bytes (BlockSize is 128 bits), so a given secret and
            // salt always give the same key and IV pair.
            algorithm.IV = key.GetBytes(algorithm.BlockSize / 8);

            algorithm.Padding = PaddingMode.PKCS7;

            return algorithm;
        }

        public byte[] GenerateRandomBytes(int count) {
            byte[] randomBytes = new byte[count];
            // Fills the array from the shared cryptographic generator; a count of 0 returns an
            // empty array.
            _rand.GetBytes(randomBytes);
            return randomBytes;
        }
    }
}
