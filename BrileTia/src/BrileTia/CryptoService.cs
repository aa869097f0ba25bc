/*
 * Encrypts and decrypts byte arrays with AES, using one fixed key and IV built in the constructor.
 * Data from Encrypt therefore decrypts only with an instance built the same way. Each call creates
 * a fresh Aes object with the .NET defaults, CBC mode with PKCS7 padding.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BrileTia
{
    public class CryptoService
    {

            private readonly byte[] key;
            private readonly byte[] iv;

            /// <summary>
            /// Copies the first 16 bytes of each encoded string, which gives a 128-bit key and a
            /// 16-byte IV. Both strings must encode to at least 16 bytes, or indexing throws; any
            /// bytes beyond 16 are ignored.
            /// </summary>
            public CryptoService()
            {
            key = new byte[16];
            iv = new byte[16];
            byte[] k = System.Text.Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_0123456789"); // Replace with a 16-byte key
            byte[] iv1 = System.Text.Encoding.UTF8.GetBytes("IV_PLACEHOLDER_0123456789");   // Replace with a 16-byte IV
            for (int i = 0; i < 16; i++)
            {
                key[i] = k[i];
                iv[i]= iv1[i];
            }
        }

            // Метод для дешифрования
            public byte[] Decrypt( byte[] cipherText)
            {
                // Streams the ciphertext through a decrypting CryptoStream into a buffer. Input
                // encrypted with another key, or truncated input, fails the padding check and
                // throws.
                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = iv;

                    using (var ms = new MemoryStream(cipherText))
                    using (var cryptoStream = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                    using (var output = new MemoryStream())
                    {
                        cryptoStream.CopyTo(output);
                        return output.ToArray();
                    }
                }
            }

        // Метод для шифрования
        public byte[] Encrypt(byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;

                using (var ms = new MemoryStream())
                using (var cryptoStream = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cryptoStream.Write(data, 0, data.Length);
                    // Writes the padded final block; without it ms would lack the last block.
                    // Example: a 20-byte input becomes 32 bytes of ciphertext.
                    cryptoStream.FlushFinalBlock();
                    return ms.ToArray();
                }
            }
        }
    }
}
