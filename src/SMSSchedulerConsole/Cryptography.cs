/*
 * DES helpers turn a plain string into Base64 ciphertext and back, both keyed by the first eight
 * characters of a key string and a fixed IV. GetDecryptedConnectionString reads the
 * ConnectionString app setting and runs it through Decrypt, so the data layer connects with the
 * plain text.
 */
using System;
using System.Linq;
using System.Text;
using System.Configuration;

using System.Security.Cryptography;
using System.IO;
namespace Cryptographys
{
	public class Cryptography
	{		
		public static string Decrypt(string stringToDecrypt, string sEncryptionKey)
		{
            byte[] key =new byte [0];
            byte[] IV = {10, 20, 30, 40, 50, 60, 70, 80};
            // A null input throws here, before the try, so the exception reaches the caller
            // instead of becoming an empty string.
            byte[] inputByteArray = new byte[stringToDecrypt.Length];            
			try
			{
				// DES takes an 8-byte key: a key shorter than eight characters makes Substring
				// throw, and non-ASCII characters yield more than eight UTF-8 bytes, which the
				// provider rejects; both cases end in the catch and an empty result.
				key = System.Text.Encoding.UTF8.GetBytes(sEncryptionKey.Substring(0, 8));
				DESCryptoServiceProvider des = new DESCryptoServiceProvider();
				
				inputByteArray = Convert.FromBase64String(stringToDecrypt);
				MemoryStream ms = new MemoryStream();
				CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(key,IV), CryptoStreamMode.Write);
				
				cs.Write(inputByteArray, 0, inputByteArray.Length);
				cs.FlushFinalBlock();
				Encoding encoding = Encoding.UTF8;
				return encoding.GetString(ms.ToArray());
			}
			catch(System.Exception)
			{
                return string.Empty;
			}
		}
		public static string Encrypt(string stringToEncrypt, string sEncryptionKey)
		{
            byte[] key = new byte[0];
            byte[] IV = { 10, 20, 30, 40, 50, 60, 70, 80 };
            try
            {

                key = System.Text.Encoding.UTF8.GetBytes(sEncryptionKey.Substring(0, 8));
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                byte[] inputByteArray = Encoding.UTF8.GetBytes(stringToEncrypt);
                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(key, IV), CryptoStreamMode.Write);
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                // Output is padded to whole 8-byte blocks, so a 5-byte input becomes 8 cipher
                // bytes, or 12 Base64 characters.
                cs.FlushFinalBlock();
                return Convert.ToBase64String(ms.ToArray());
            }
            catch (System.Exception)
            {
                return string.Empty;
            }
          
        }
        /// <summary>
        /// Get the Connection string from the configuration file.
        /// </summary>
        public static string GetDecryptedConnectionString()
        {
           string strConnection = System.Convert.ToString(System.Configuration.ConfigurationSettings.AppSettings["ConnectionString"]);
            string strDecrptdConnection = Cryptography.Decrypt(strConnection, "ENCRYPTION_KEY");
  
            return strDecrptdConnection;
        }

    }
}
