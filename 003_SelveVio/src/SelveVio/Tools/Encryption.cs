using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SelveVio.Tools
{
	/// <summary>
	/// Symmetric encryption of short texts such as stored passwords.
	/// </summary>
	public partial class Encryption
	{
		private const string EncryptionKeyBase = "<ENCRYPTION_KEY_BASE>";

		/// <summary>
		/// Encrypts a text and returns it as Base64 string.
		/// </summary>
		public static string Encrypt(string clearText, string salt = "")
		{
			// The salt extends the key text, so Decrypt needs the same salt.
			string key = EncryptionKeyBase + salt;
			// Text is taken as UTF-16, and Decrypt decodes with the same encoding.
			byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);
			using (Aes aes = CreateAesEncryptor(key))
			using (var memoryStream = new MemoryStream())
			{
				using (var cryptoStream = new CryptoStream(memoryStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
				{
					// The CryptoStream must be disposed before ToArray so the final block is
					// flushed.
					cryptoStream.Write(clearBytes, 0, clearBytes.Length);
				}
				return Convert.ToBase64String(memoryStream.ToArray());
			}
		}

		/// <summary>
		/// Decrypts a Base64 string created by <see cref="Encrypt"/>.
		/// </summary>
		public static string Decrypt(string cipherText, string salt = "")
		{
			string key = EncryptionKeyBase + salt;
			// Input that is not valid Base64 throws a FormatException.
			byte[] cipherBytes = Convert.FromBase64String(cipherText);
			using (Aes aes = CreateAesEncryptor(key))
			using (var memoryStream = new MemoryStream())
			{
				using (var cryptoStream = new CryptoStream(memoryStream, aes.CreateDecryptor(), CryptoStreamMode.Write))
				{
					cryptoStream.Write(cipherBytes, 0, cipherBytes.Length);
				}
				return Encoding.Unicode.GetString(memoryStream.ToArray());
			}
		}

		/// <summary>
		/// AES with key (32 bytes) and IV (16 bytes) taken from the SHA-512 hash of the key text.
		/// </summary>
		internal static Aes CreateAesEncryptor(string key)
		{
			var hash = SHA512.HashData(Encoding.Unicode.GetBytes(key));
			Aes aes = Aes.Create();
			aes.Key = hash[..32];
			aes.IV = hash[32..48];
			return aes;
		}
	}
}
