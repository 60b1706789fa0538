// Stand-in for the maker's Pelritro.Jaltelio.Crypto.Rijndael library (not available here): decrypts the
// configuration database (AES-256-CBC, PKCS7; file = 16-byte IV followed by the ciphertext) with a stand-in key.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Pelritro.Jaltelio.Crypto.Rijndael
{
    /// <summary>Decryption of the configuration database file.</summary>
    public static class RijndaelAlgorithm
    {
        /// <summary>Stand-in key (not the maker's): the UTF-8 bytes of this 32-character text.</summary>
        private const string STUB_KEY_TEXT = "stub-configdb-key-not-the-maker!";
        private const int IV_LENGTH = 16;
        private const int BLOCK_LENGTH = 16;

        /// <summary>
        /// Decrypts <paramref name="source"/>, writes the plain text to <paramref name="destination"/> and returns (true, text);
        /// returns (false, reason) when the file can't be read or written, is too short, or its padding is bad (wrong key or damaged file).
        /// </summary>
        public static Tuple<bool, string> DecryptFile(string source, string destination)
        {
            byte[] content;
            try
            {
                content = File.ReadAllBytes(source);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                return Tuple.Create(false, "Cannot read the encrypted file: " + ex.Message);
            }

            if (content.Length < IV_LENGTH + BLOCK_LENGTH || (content.Length - IV_LENGTH) % BLOCK_LENGTH != 0)
                return Tuple.Create(false, "The encrypted file is too short or not a whole number of blocks.");

            byte[] plain;
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = Encoding.UTF8.GetBytes(STUB_KEY_TEXT);
                    var iv = new byte[IV_LENGTH];
                    Buffer.BlockCopy(content, 0, iv, 0, IV_LENGTH);
                    aes.IV = iv;
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                        plain = decryptor.TransformFinalBlock(content, IV_LENGTH, content.Length - IV_LENGTH);
                }
            }
            catch (CryptographicException ex)
            {
                return Tuple.Create(false, "Bad padding (wrong key or damaged file): " + ex.Message);
            }

            try
            {
                File.WriteAllBytes(destination, plain);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                return Tuple.Create(false, "Cannot write the decrypted file: " + ex.Message);
            }

            return Tuple.Create(true, Encoding.UTF8.GetString(plain).TrimStart('\uFEFF'));
        }
    }
}
