/*
 * Encrypts each command-line argument with one hashed AES provider, prints the Base64 ciphertext
 * and the decrypted text, then corrupts the ciphertext and prints the message of the
 * InvalidHashException it expects.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace LanveNo.CryptoHashProvider.Example {
	static class Program {
		static void Main(string[] args) {
			using (SymmetricAlgorithm provider = new AesHashedCryptoServiceProvider()) {
				foreach (string word in args) {
					byte[] plain = Encoding.UTF8.GetBytes(word);
					byte[] encrypted = provider.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
					Console.WriteLine(Convert.ToBase64String(encrypted));
					byte[] decrypted = provider.CreateDecryptor().TransformFinalBlock(encrypted, 0, encrypted.Length);
					Console.WriteLine(Encoding.UTF8.GetString(decrypted));

					// Flipping the low bit of the first byte changes the ciphertext without
					// updating its hash, so decryption should fail.
					encrypted[0] ^= 1;
					try {
						provider.CreateDecryptor().TransformFinalBlock(encrypted, 0, encrypted.Length);
					} catch (InvalidHashException e) {
						Console.WriteLine(e.Message);
					}
				}
			}
		}
	}
}
