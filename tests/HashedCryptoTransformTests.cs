/*
 * Tests the hashed AES and TripleDES providers: round trips through CryptoStream, the exact output
 * layout, rejection of one changed byte, and reuse of one transform for two messages.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace LanveNo.CryptoHashProvider.Tests {
	public class HashedCryptoTransformTests {
		/// <summary>
		/// At 45 UTF-8 bytes it spans several 16-byte AES and 8-byte TripleDES blocks.
		/// </summary>
		static readonly byte[] Plain = Encoding.UTF8.GetBytes("a message longer than one block of the cipher");

		static byte[] Run(ICryptoTransform transform, byte[] data) {
			using (var output = new MemoryStream()) {
				using (var stream = new CryptoStream(output, transform, CryptoStreamMode.Write)) {
					stream.Write(data, 0, data.Length);
				}
				// Read only after the inner using ends, because disposing a write-mode
				// CryptoStream flushes the final block.
				return output.ToArray();
			}
		}

		[Fact]
		public void RoundTripsThroughCryptoStreamOnBothProviders() {
			foreach (SymmetricAlgorithm provider in new SymmetricAlgorithm[] { new AesHashedCryptoServiceProvider(), new TripleDESHashedCryptoServiceProvider() }) {
				byte[] encrypted = Run(provider.CreateEncryptor(provider.Key, provider.IV), Plain);
				Assert.Equal(Plain, Run(provider.CreateDecryptor(), encrypted));
			}
		}

		[Fact]
		public void OutputIsInnerCiphertextFollowedByHashOfCiphertextAndSecret() {
			using (var provider = new AesHashedCryptoServiceProvider())
			using (var aes = Aes.Create())
			using (var sha = SHA256.Create()) {
				provider.Key = aes.Key;
				provider.IV = aes.IV;
				byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(Plain, 0, Plain.Length);
				// The expected hash covers the ciphertext followed by the secret's bytes, not the
				// plaintext.
				byte[] hash = sha.ComputeHash(cipher.Concat(Encoding.UTF8.GetBytes("test-secret")).ToArray());

				byte[] output = provider.CreateEncryptor().TransformFinalBlock(Plain, 0, Plain.Length);

				Assert.Equal(cipher.Concat(hash), output);
			}
		}

		[Theory]
		[InlineData(0)]
		[InlineData(-1)]
		public void ChangedCiphertextOrHashByteIsRejected(int index) {
			using (var provider = new AesHashedCryptoServiceProvider()) {
				byte[] encrypted = Run(provider.CreateEncryptor(), Plain);
				// Index 0 hits the first ciphertext byte and -1 wraps to the last hash byte: for
				// an 80-byte output, (-1 + 80) % 80 = 79.
				encrypted[(index + encrypted.Length) % encrypted.Length] ^= 1;
				Assert.Throws<InvalidHashException>(() => provider.CreateDecryptor().TransformFinalBlock(encrypted, 0, encrypted.Length));
			}
		}

		[Fact]
		public void OneTransformServesTwoMessages() {
			using (var provider = new AesHashedCryptoServiceProvider())
			using (var encryptor = provider.CreateEncryptor())
			using (var decryptor = provider.CreateDecryptor()) {
				byte[] first = encryptor.TransformFinalBlock(Plain, 0, Plain.Length);
				// Encrypting only 5 bytes with the same encryptor checks that TransformFinalBlock
				// leaves it reusable for a new message.
				byte[] second = encryptor.TransformFinalBlock(Plain, 0, 5);
				Assert.Equal(Plain, decryptor.TransformFinalBlock(first, 0, first.Length));
				Assert.Equal(Plain.Take(5), decryptor.TransformFinalBlock(second, 0, second.Length));
			}
		}
	}
}
