/*
 * Encrypts and decrypts strings with AES. Encrypt derives a 32-byte key from the pass phrase and a
 * fresh random salt using Rfc2898DeriveBytes, then encrypts the UTF-8 bytes with a fresh random IV
 * and returns Base64 of salt, IV and cipher joined in that order. Decrypt splits the decoded bytes
 * at the same offsets and derives the same key from the stored salt.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Service.Core
{
    /// <summary>
    /// AES over strings with a key derived from a pass phrase. The Base64 text carries the random
    /// salt and IV in front of the cipher bytes.
    /// </summary>
    public static class StringCipher
    {
        /// <summary>
        /// Sizes are in bytes. Decrypt splits the text by SaltSize and IvSize, so changing either
        /// makes earlier texts unreadable.
        /// </summary>
        private const int SaltSize = 16;
        private const int IvSize = 16;
        private const int KeySize = 32;
        private const int Iterations = 1000;

        public static string Encrypt(string plainText, string passPhrase)
        {
            byte[] salt = RandomBytes(SaltSize);
            byte[] iv = RandomBytes(IvSize);
            byte[] plain = Encoding.UTF8.GetBytes(plainText);

            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(CreateKey(passPhrase, salt), iv))
            {
                byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                // For example, a 5-byte plaintext pads to one 16-byte block, giving 16+16+16 = 48
                // bytes, or 64 Base64 characters.
                return Convert.ToBase64String(salt.Concat(iv).Concat(cipher).ToArray());
            }
        }

        public static string Decrypt(string cipherText, string passPhrase)
        {
            byte[] all = Convert.FromBase64String(cipherText);
            byte[] salt = all.Take(SaltSize).ToArray();
            byte[] iv = all.Skip(SaltSize).Take(IvSize).ToArray();
            byte[] cipher = all.Skip(SaltSize + IvSize).ToArray();

            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(CreateKey(passPhrase, salt), iv))
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        private static byte[] CreateKey(string passPhrase, byte[] salt)
        {
            using (var derive = new Rfc2898DeriveBytes(passPhrase, salt, Iterations))
            {
                // A 32-byte key makes the transforms AES-256.
                return derive.GetBytes(KeySize);
            }
        }

        private static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return bytes;
        }
    }
}
