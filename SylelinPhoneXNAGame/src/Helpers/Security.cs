/*
 * Encrypts and decrypts strings with AES, deriving both the key and the IV from a password and
 * salt through PBKDF2 with 10,000 iterations, and passes ciphertext around as Base64 text. Decrypt
 * recovers the text only when given the same password and salt that Encrypt used, because both
 * methods rebuild identical key material in the same way.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace Sylelin.Phone.XNA.Game.Helpers
{
    /// <summary>
    /// Classe de sécurité.
    /// </summary>
    public class Security
    {
        /// <summary>
        /// Permet de chiffrer un texte.
        /// </summary>
        public static string Encrypt(string dataToEncrypt, string password, string salt)
        {
            AesManaged aes = null;
            MemoryStream memoryStream = null;
            CryptoStream cryptoStream = null;

            try
            {
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes(salt), 10000);

                aes = new AesManaged();
                // Key bytes are drawn first and IV bytes next from the same derived stream, so
                // swapping this order in only one method would break decryption.
                aes.Key = key.GetBytes(aes.KeySize / 8);
                aes.IV = key.GetBytes(aes.BlockSize / 8);

                memoryStream = new MemoryStream();
                cryptoStream = new CryptoStream(memoryStream, aes.CreateEncryptor(), CryptoStreamMode.Write);
                byte[] dataToEncryptBytes = Encoding.UTF8.GetBytes(dataToEncrypt);
                cryptoStream.Write(dataToEncryptBytes, 0, dataToEncryptBytes.Length);
                // Writes the final padded block; without it, the last block would be missing from
                // memoryStream.
                cryptoStream.FlushFinalBlock();

                // Base64 lets the binary ciphertext be stored as a string.
                return Convert.ToBase64String(memoryStream.ToArray());
            }
            finally
            {
                if (cryptoStream != null)
                    cryptoStream.Close();

                if (memoryStream != null)
                    memoryStream.Close();

                if (aes != null)
                    aes.Clear();
            }
        }

        /// <summary>
        /// Permet de déchiffrer un texte.
        /// </summary>
        public static string Decrypt(string dataToDecrypt, string password, string salt)
        {
            AesManaged aes = null;
            MemoryStream memoryStream = null;

            try
            {
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes(salt), 10000);

                aes = new AesManaged();
                aes.Key = key.GetBytes(aes.KeySize / 8);
                aes.IV = key.GetBytes(aes.BlockSize / 8);

                memoryStream = new MemoryStream();
                CryptoStream cryptoStream = new CryptoStream(memoryStream, aes.CreateDecryptor(), CryptoStreamMode.Write);
                // Throws FormatException if the input is not valid Base64.
                byte[] dataToDecryptBytes = Convert.FromBase64String(dataToDecrypt);

                cryptoStream.Write(dataToDecryptBytes, 0, dataToDecryptBytes.Length);
                // Strips the padding from the final block; a wrong password or salt usually makes
                // this throw.
                cryptoStream.FlushFinalBlock();

                byte[] decryptBytes = memoryStream.ToArray();

                if (cryptoStream != null)
                    cryptoStream.Dispose();

                return Encoding.UTF8.GetString(decryptBytes, 0, decryptBytes.Length);
            }
            finally
            {
                if (memoryStream != null)
                    memoryStream.Dispose();

                // Clear releases the AES object's resources, including its key.
                if (aes != null)
                    aes.Clear();
            }
        }
    }
}
