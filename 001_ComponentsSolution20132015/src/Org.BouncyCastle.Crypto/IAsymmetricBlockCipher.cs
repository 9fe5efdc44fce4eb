namespace Org.BouncyCastle.Crypto {
	/// <summary> Block cipher engines are expected to conform to this interface.</summary>
	public interface IAsymmetricBlockCipher {
		/// <summary>The name of the algorithm this cipher implements.</summary>
		string AlgorithmName {
			// Only a getter is declared, so callers can read the name but never set it through
			// this interface.
			get;
		}

		/// <summary>Initialise the cipher.</summary>
		/// <param name="forEncryption">Initialise for encryption if true, for decryption if false.</param>
		/// <param name="parameters">The key or other data required by the cipher.</param>
		void Init(bool forEncryption, ICipherParameters parameters);

		/// <summary>Returns the largest size input block accepted by the cipher.</summary>
		/// <remarks>
		/// This will be the length of ciphertext output for encryption and plaintext input
		/// for decryption.
		/// </remarks>
		/// <returns>Size of the input block.</returns>
		int GetInputBlockSize();

		/// <summary>Returns the maximum size of the output block produced by the cipher.</summary>
		/// <remarks>
		/// This will be the length of ciphertext for encryption and plaintext for decryption.
		/// </remarks>
		/// <returns>Size of the output block.</returns>
		int GetOutputBlockSize();

		/// <summary>Process a block.</summary>
		/// <param name="inBuf">The input buffer.</param>
		/// <param name="inOff">The offset into inBuf where the data to be processed starts.</param>
		/// <param name="inLen">The number of bytes to be processed.</param>
		/// <exception cref="Org.BouncyCastle.Crypto.InvalidCipherTextException">
		/// If the cipher is a decryption cipher and inLen and the current bit capacity are wrong.
		/// </exception>
		byte[] ProcessBlock(byte[] inBuf, int inOff, int inLen);
	}
}
