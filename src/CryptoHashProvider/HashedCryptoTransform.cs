/*
 * Wraps a symmetric cipher so that encrypted output carries a SHA-256 hash after the ciphertext,
 * computed over the ciphertext followed by the configured secret. HashedCryptoServiceProvider
 * forwards every key, IV, mode and size setting to the wrapped algorithm and wraps each transform
 * it creates in HashedCryptoTransform. That transform buffers all input in a MemoryStream and
 * works only in TransformFinalBlock. Encryption ciphers the whole buffer and then appends the
 * hash, while decryption checks the trailing hash before deciphering. The buffer is zeroed and
 * replaced after each final block.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using LanveNo.Utils;

namespace LanveNo.CryptoHashProvider {
	/// <summary>
	/// Thrown by decryption when the input is shorter than a hash or its trailing hash does not
	/// match.
	/// </summary>
	public class InvalidHashException : Exception {
		public InvalidHashException() : base("Invalid hash") { }
	}

	public class HashedCryptoServiceProvider : SymmetricAlgorithm {
		private SymmetricAlgorithm crs;

		/// <summary>
		/// Takes ownership of crs, which Dispose(true) disposes.
		/// </summary>
		internal HashedCryptoServiceProvider(SymmetricAlgorithm crs) {
			this.crs = crs;
		}

		public override ICryptoTransform CreateDecryptor()
		{
			return new HashedCryptoTransform(false, crs.CreateDecryptor());
		}

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return new HashedCryptoTransform(false, crs.CreateDecryptor(rgbKey, rgbIV));
		}

		public override ICryptoTransform CreateEncryptor()
		{
			return new HashedCryptoTransform(true, crs.CreateEncryptor());
		}

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return new HashedCryptoTransform(true, crs.CreateEncryptor(rgbKey, rgbIV));
		}

		public override void GenerateIV()
		{
			crs.GenerateIV();
		}

		public override void GenerateKey()
		{
			crs.GenerateKey();
		}

		public override KeySizes[] LegalBlockSizes
		{
			get { return crs.LegalBlockSizes; }
		}

		public override CipherMode Mode
		{
			get
			{
				return crs.Mode;
			}
			set
			{
				crs.Mode = value;
			}
		}

		public override int BlockSize
		{
			get
			{
				return crs.BlockSize;
			}
			set
			{
				crs.BlockSize = value;
			}
		}

		public override int FeedbackSize
		{
			get
			{
				return crs.FeedbackSize;
			}
			set
			{
				crs.FeedbackSize = value;
			}
		}

		public override byte[] IV
		{
			get
			{
				return crs.IV;
			}
			set
			{
				crs.IV = value;
			}
		}

		public override byte[] Key
		{
			get
			{
				return crs.Key;
			}
			set
			{
				crs.Key = value;
			}
		}

		public override KeySizes[] LegalKeySizes
		{
			get { return crs.LegalKeySizes; }
		}

		public override int KeySize
		{
			get
			{
				return crs.KeySize;
			}
			set
			{
				crs.KeySize = value;
			}
		}

		public override PaddingMode Padding
		{
			get
			{
				return crs.Padding;
			}
			set
			{
				crs.Padding = value;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				crs.Dispose();
			base.Dispose(disposing);
		}
	}

	public class HashedCryptoTransform : ICryptoTransform 
	{
		bool _encrypt;
		MemoryStream _ms;
		ICryptoTransform _innerCryptoTransForm;
		byte[] _hashSecret;

		/// <summary>
		/// Zeroes the backing buffer, disposes the stream and starts a new one, seeded with bytes
		/// when they are given, which lets EncryptFinalBlock swap the plaintext for ciphertext.
		/// </summary>
		void RecycleMemorystream(byte[] bytes = null) {
			var len = _ms.Length;
			for (int i = 0; i < len; i++) {
				_ms.WriteByte(0);
			}
			_ms.Clear();
			_ms.Dispose();
		    if (bytes != null) {
				_ms = new MemoryStream();
				_ms.Write(bytes, 0, bytes.Length);
				
			} else {
				_ms = new MemoryStream();	
			}
		}

		public HashedCryptoTransform(bool encrypt, ICryptoTransform innerCryptoTransform) {
			_ms = new MemoryStream();
			_hashSecret = Config.CryptoSHASecret;
			_innerCryptoTransForm = innerCryptoTransform;

			_encrypt = encrypt;
		}

		#region ICryptoTransform Members

		public bool CanReuseTransform {
			get {
				return _innerCryptoTransForm.CanReuseTransform;
			}
		}

		public bool CanTransformMultipleBlocks {
			get {
				return _innerCryptoTransForm.CanTransformMultipleBlocks;
			}
		}

		public int InputBlockSize {
			get {
				return _innerCryptoTransForm.InputBlockSize;
			}
		}

		public int OutputBlockSize {
			get {
				return _innerCryptoTransForm.OutputBlockSize;
			}
		}

		public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
			// Input is only buffered, since the hash must cover the whole message before any
			// output exists.
			_ms.Write(inputBuffer, inputOffset, inputCount);
			return outputOffset;
		}

		public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
			try {
				_ms.Write(inputBuffer, inputOffset, inputCount);
				return _encrypt ? EncryptFinalBlock() : DecryptFinalBlock();
			} finally {
				// Runs even when hash validation throws, so buffered data never carries into the
				// next message.
				RecycleMemorystream();
			}


		}

		private byte[] DecryptFinalBlock()
		{
			using (SHA256Managed sha = new SHA256Managed())
			{
				// SHA-256 yields 256 bits, so hashSize is 32.
				int hashSize = sha.HashSize/8;
				if (_ms.Length < hashSize)
					throw new InvalidHashException();
				// Copied out before truncation, e.g. a 48-byte input splits into 16 bytes of
				// ciphertext and this 32-byte hash.
				byte[] incomingHash = _ms.GetBuffer().SubArray((int)_ms.Length - hashSize, hashSize);

				// Cuts the hash off and appends the secret in its place, rebuilding the exact
				// bytes EncryptFinalBlock hashed.
				_ms.Seek(-hashSize, SeekOrigin.End);
				_ms.SetLength(_ms.Position);

				_ms.Write(_hashSecret, 0, _hashSecret.Length);
				byte[] actualHash = sha.ComputeHash(_ms.GetBuffer(), 0, (int)_ms.Length);
				
				if (!Config.CompareTo(actualHash, incomingHash))
					throw new InvalidHashException();

				// Leaves out the appended secret, so only the ciphertext is deciphered.
				return _innerCryptoTransForm.TransformFinalBlock(_ms.GetBuffer(), 0, (int) _ms.Length - _hashSecret.Length);
			}
		}

		private byte[] EncryptFinalBlock()
		{
			using (SHA256Managed sha = new SHA256Managed())
			{
				// GetBuffer can be longer than the data written, so Length bounds the input.
				byte[] data = _innerCryptoTransForm.TransformFinalBlock(_ms.GetBuffer(), 0, (int) _ms.Length);
				RecycleMemorystream(data);
				
				long dataLen = _ms.Length;

				_ms.Write(_hashSecret, 0, _hashSecret.Length);
				byte[] calcbuf = sha.ComputeHash(_ms.GetBuffer(), 0, (int) _ms.Length);
				// Truncates away the secret and writes the hash in its place, e.g. 16 bytes of
				// ciphertext give 48 bytes of output.
				_ms.Seek(dataLen, SeekOrigin.Begin);
				_ms.SetLength(dataLen);
				_ms.Write(calcbuf, 0, calcbuf.Length);

				// The copy keeps the result apart from the internal buffer that the finally in
				// TransformFinalBlock zeroes.
				return _ms.GetBuffer().SubArray(0, (int) _ms.Length);
			}
		}

		#endregion


		#region IDisposable Members

		/// <summary>
		/// Nulling the fields makes a second call do nothing.
		/// </summary>
		public void Dispose() {
			if (_innerCryptoTransForm != null) {
				_innerCryptoTransForm.Dispose();
				_innerCryptoTransForm = null;
			}

			if (_ms != null) {
				_ms.Dispose();
				_ms = null;
			}
		}

		#endregion
	}

	public sealed class AesHashedCryptoServiceProvider : HashedCryptoServiceProvider
	{
		public AesHashedCryptoServiceProvider() : base(new AesCryptoServiceProvider()) { }
	}

	public sealed class TripleDESHashedCryptoServiceProvider : HashedCryptoServiceProvider
	{
		public TripleDESHashedCryptoServiceProvider() : base(new TripleDESCryptoServiceProvider()) { }
	}
}
