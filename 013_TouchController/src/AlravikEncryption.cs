/*
 * Turns text into a Base64 string and back with RijndaelManaged in CBC mode. Each call derives the
 * key from a fixed password and salt through PasswordDeriveBytes and uses a fixed IV, so both
 * methods must keep identical constants to read each other's output. Encrypt puts a fixed ASCII
 * header in front of the UTF-8 text before encrypting. Decrypt decrypts that header first and
 * compares it, treating a mismatch as input it did not produce. Neither method lets an exception
 * escape: errors are logged and show up as an empty string from Encrypt or as status false from
 * Decrypt.
 */
namespace TouchController
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    using Shared;

    internal class AlravikEncryption
    {
        private static string passwordToken = "PASSWORD_PLACEHOLDER";
        private static readonly byte[] HeaderTextBytes = Encoding.ASCII.GetBytes("Alravik package encryption Header");
        /// <summary>
        /// Holds the hyphenated hex form of the header bytes, so Decrypt can check a decrypted
        /// header with a single string comparison.
        /// </summary>
        private static readonly string HeaderText = BitConverter.ToString(HeaderTextBytes);
        /// <summary>
        /// RijndaelManaged uses a 128-bit block by default, so the IV passed to CreateEncryptor and
        /// CreateDecryptor must be 16 bytes long.
        /// </summary>
        private static readonly byte[] initVectorBytes = Encoding.ASCII.GetBytes("IV_PLACEHOLDER__");
        private static readonly byte[] saltValueBytes = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
        /// <summary>
        /// The size is in bits and is divided by 8 below, so the derived key is 32 bytes, which
        /// selects 256-bit Rijndael.
        /// </summary>
        private static int keySize = 256;
        private static int passwordIterations = 2;
        private static string hashAlgorithm = "SHA1"; 

        /// <summary>
        /// A null plainText makes GetBytes throw inside the try. That error is logged and the
        /// method returns an empty string, the same result as any other failure.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Design", 
            "CA1062:Validate arguments of public methods", 
            MessageId = "0", 
            Justification = "We are checking the plainText below."
        )]
        public static string Encrypt(string plainText)
        {
            MemoryStream memoryStream = null;
            CryptoStream cryptoStream = null; 
            string cipherText = string.Empty;

            try
            {
                byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

#pragma warning disable 618
                var password = new PasswordDeriveBytes(passwordToken, saltValueBytes, hashAlgorithm, passwordIterations);
#pragma warning restore 618

                byte[] keyBytes = password.GetBytes(keySize / 8);

                var symmetricKey = new RijndaelManaged();
                symmetricKey.Mode = CipherMode.CBC;

                memoryStream = new MemoryStream();
                cryptoStream = new CryptoStream(memoryStream, symmetricKey.CreateEncryptor(keyBytes, initVectorBytes), CryptoStreamMode.Write);
                // The header is written into the same cipher stream ahead of the text, so it is
                // encrypted too and can only be read back with the same key and IV.
                cryptoStream.Write(HeaderTextBytes, 0, HeaderTextBytes.Length);
                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                // FlushFinalBlock pads and writes the last block, and without it memoryStream
                // would lack the tail. For example, the 33 header bytes plus 5 text bytes make 38,
                // which the default PKCS7 padding rounds up to 48 ciphertext bytes, giving 64
                // Base64 characters.
                cryptoStream.FlushFinalBlock();

                byte[] cipherTextBytes = memoryStream.ToArray();

                cipherText = Convert.ToBase64String(cipherTextBytes);
            }
            catch (Exception ex)
            {
                Logger.AddError(ex.Message);
            }
            finally
            {
                if (memoryStream != null)
                {
                    memoryStream.Close();
                }
                if (cryptoStream != null)
                {
                    cryptoStream.Close();
                }
            }

            return cipherText;
        } 

        /// <summary>
        /// The status output reports success, and decryptedText stays empty on every path that sets
        /// status to false.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "0",
            Justification = "We are checking the plainText below."
        )]
        public static void Decrypt(string cipherText, out string decryptedText, out bool status)
        {
            MemoryStream memoryStream = null;
            decryptedText = string.Empty;
            CryptoStream cryptoStream = null;
            status = false;

            try
            {
                // Base64 output never contains spaces. Whitespace or an XML declaration therefore
                // marks plain text that Encrypt did not produce, and it is rejected before
                // FromBase64String would throw on it.
                if (string.IsNullOrWhiteSpace(cipherText) ||
                    cipherText.Contains(" ") ||
                    cipherText.Contains("<?xml") ||
                    cipherText.Contains("encoding=\"utf-16\"?>"))  //a xml file has space  or <xml
                {
                    status = false;                    
                    return;
                }
                byte[] cipherTextBytes = Convert.FromBase64String(cipherText);

#pragma warning disable 618
                var password = new PasswordDeriveBytes(passwordToken, saltValueBytes, hashAlgorithm, passwordIterations);
#pragma warning restore 618

                byte[] keyBytes = password.GetBytes(keySize / 8);

                var symmetricKey = new RijndaelManaged();
                symmetricKey.Mode = CipherMode.CBC;

                symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);
                memoryStream = new MemoryStream(cipherTextBytes);
                cryptoStream = new CryptoStream(memoryStream, symmetricKey.CreateDecryptor(keyBytes, initVectorBytes), CryptoStreamMode.Read);

                //take a look at the header text;
                var headerTextReadBytes = new byte[HeaderTextBytes.Length];
                cryptoStream.Read(headerTextReadBytes, 0, HeaderTextBytes.Length);
                var hStr = BitConverter.ToString(headerTextReadBytes);
                if (hStr != HeaderText)
                {
                    //it is not a alravik file
                    cryptoStream = null;   //this file is not conrrect
                    status = false;
                    return;
                }

                // The buffer is sized as the ciphertext length minus the header length, which is
                // never smaller than the remaining plaintext. decryptCount then limits decoding to
                // the bytes actually returned: in the 48-byte example the buffer holds 15 bytes
                // and 5 come back.
                var size = cipherTextBytes.Length - HeaderTextBytes.Length;
                var bytes = new byte[size];
                int decryptCount = cryptoStream.Read(bytes, 0, size); 

                decryptedText = Encoding.UTF8.GetString(bytes, 0, decryptCount);

                status = true;
            }
            catch (Exception ex)
            {
                Logger.AddError(ex.Message);

                status = false;
            }
            finally
            {
                if (memoryStream != null)
                {
                    memoryStream.Close();
                }
                if (cryptoStream != null)
                {
                    cryptoStream.Close();
                }
            }
        }
    }
}
