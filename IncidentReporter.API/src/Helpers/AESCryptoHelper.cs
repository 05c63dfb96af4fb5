/*
 * Encrypts strings to Base64 text and back with AES, using a key and IV read from application
 * settings once, when the class is first used. Encrypt runs CBC with PKCS7 padding over the UTF-8
 * bytes of the input. Decrypt reverses this by reading the Base64 bytes through a decrypting
 * stream, and relies on AesManaged's default CBC and PKCS7 settings to match. Both methods share
 * the same two static strings, so text from one decrypts with the other only while those settings
 * stay the same.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using IncidentReporter.API.Handlers;

namespace IncidentReporter.API.Helpers
{
    public class AESCryptoHelper
    {

        /// <summary>
        /// Its UTF-8 bytes become the key, so it must come to 16, 24 or 32 bytes or assigning Key
        /// throws CryptographicException.
        /// </summary>
        private static readonly string _key = AppConfig.Get("AES_ALGORITHM_KEY");
        /// <summary>
        /// Its UTF-8 bytes must come to exactly 16, the AES block size, or assigning IV throws.
        /// </summary>
        private static readonly string _iv = AppConfig.Get("AES_ALGORITHM_IV");

        public static string Encrypt(string plainText)
        {
            AesCryptoServiceProvider aesProvider = new AesCryptoServiceProvider();
            aesProvider.BlockSize = 128;
            aesProvider.KeySize = 256;
            aesProvider.IV = System.Text.Encoding.UTF8.GetBytes(_iv);
            aesProvider.Key = System.Text.Encoding.UTF8.GetBytes(_key);
            aesProvider.Mode = System.Security.Cryptography.CipherMode.CBC;
            aesProvider.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
            byte[] strEncrptPBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            using (ICryptoTransform crptTransform = aesProvider.CreateEncryptor())
            {
                // TransformFinalBlock encrypts the whole input in one call and adds PKCS7 padding,
                // so the output is the byte count rounded up to the next multiple of 16: 5 bytes
                // give 16, and 16 bytes give 32.
                return Convert.ToBase64String(crptTransform.TransformFinalBlock(
                    strEncrptPBytes, 0, strEncrptPBytes.Length));
            }
        }


        /// <summary>
        /// Input that is not valid Base64 throws FormatException. Ciphertext made with another key
        /// or IV usually fails the padding check and throws CryptographicException when the stream
        /// is read.
        /// </summary>
        public static string Decrypt(string encryptedText)
        {
            string plaintext = null;

            // AesManaged object used to decrypt the data.
            using (AesManaged aesAlg = new AesManaged())
            {
                // Convert the base64 text to bytes.
                byte[] encryptedTextBytes = Convert.FromBase64String(encryptedText);

                // Key and IV used for decrypting the data.
                byte[] aesAlgIV = Encoding.UTF8.GetBytes(_iv);
                byte[] aesAlgKey = Encoding.UTF8.GetBytes(_key);
                // Mode and padding are left at the AesManaged defaults, CBC and PKCS7, which must
                // match the settings Encrypt uses.
                ICryptoTransform decryptData = aesAlg.CreateDecryptor(aesAlgKey, aesAlgIV);

                // We can now build our stream and use the MemoryStream for decryption purposes.
                using (MemoryStream memoryStream = new MemoryStream(encryptedTextBytes))
                {
                    // Handle CryptoStream similarly to MemoryStream
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptData, CryptoStreamMode.Read))
                    {
                        // Ensure StreamReader object wraps our cryptographic stream.
                        using (StreamReader streamReader = new StreamReader(cryptoStream))
                        {
                            // Read as string.
                            plaintext = streamReader.ReadToEnd();
                        }
                    }
                }
                return plaintext;
            }
        }
    }
}
