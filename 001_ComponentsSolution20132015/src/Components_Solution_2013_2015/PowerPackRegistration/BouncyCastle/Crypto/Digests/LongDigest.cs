/*
 * Input bytes collect in a 128-byte block. Each time the block fills, ProcessBlock expands it into
 * 80 schedule words, runs 80 rounds over copies of H1 to H8 and adds the results back into them.
 * Finish pads the message and processes the last block. The base Reset clears only the buffer and
 * the count, so only subclass overrides set the chaining values.
 */
namespace Org.BouncyCastle.Crypto.Digests
{
	/// <summary>The SHA-512 engine (FIPS 180-4): 128-byte blocks, 64-bit words and a 128-bit length; subclasses set the
	/// initial hash value in Reset and write the digest out in DoFinal.</summary>
	public abstract class LongDigest : IDigest
	{
		private const int BlockLength = 128;

		/// <summary>
		/// There is one round constant per round, read as K[t] in round t.
		/// </summary>
		private static readonly ulong[] K = new ulong[]
		{
			0x428a2f98d728ae22ul, 0x7137449123ef65cdul, 0xb5c0fbcfec4d3b2ful, 0xe9b5dba58189dbbcul,
			0x3956c25bf348b538ul, 0x59f111f1b605d019ul, 0x923f82a4af194f9bul, 0xab1c5ed5da6d8118ul,
			0xd807aa98a3030242ul, 0x12835b0145706fbeul, 0x243185be4ee4b28cul, 0x550c7dc3d5ffb4e2ul,
			0x72be5d74f27b896ful, 0x80deb1fe3b1696b1ul, 0x9bdc06a725c71235ul, 0xc19bf174cf692694ul,
			0xe49b69c19ef14ad2ul, 0xefbe4786384f25e3ul, 0x0fc19dc68b8cd5b5ul, 0x240ca1cc77ac9c65ul,
			0x2de92c6f592b0275ul, 0x4a7484aa6ea6e483ul, 0x5cb0a9dcbd41fbd4ul, 0x76f988da831153b5ul,
			0x983e5152ee66dfabul, 0xa831c66d2db43210ul, 0xb00327c898fb213ful, 0xbf597fc7beef0ee4ul,
			0xc6e00bf33da88fc2ul, 0xd5a79147930aa725ul, 0x06ca6351e003826ful, 0x142929670a0e6e70ul,
			0x27b70a8546d22ffcul, 0x2e1b21385c26c926ul, 0x4d2c6dfc5ac42aedul, 0x53380d139d95b3dful,
			0x650a73548baf63deul, 0x766a0abb3c77b2a8ul, 0x81c2c92e47edaee6ul, 0x92722c851482353bul,
			0xa2bfe8a14cf10364ul, 0xa81a664bbc423001ul, 0xc24b8b70d0f89791ul, 0xc76c51a30654be30ul,
			0xd192e819d6ef5218ul, 0xd69906245565a910ul, 0xf40e35855771202aul, 0x106aa07032bbd1b8ul,
			0x19a4c116b8d2d0c8ul, 0x1e376c085141ab53ul, 0x2748774cdf8eeb99ul, 0x34b0bcb5e19b48a8ul,
			0x391c0cb3c5c95a63ul, 0x4ed8aa4ae3418acbul, 0x5b9cca4f7763e373ul, 0x682e6ff3d6b2b8a3ul,
			0x748f82ee5defb2fcul, 0x78a5636f43172f60ul, 0x84c87814a1f0ab72ul, 0x8cc702081a6439ecul,
			0x90befffa23631e28ul, 0xa4506cebde82bde9ul, 0xbef9a3f7b2c67915ul, 0xc67178f2e372532bul,
			0xca273eceea26619cul, 0xd186b8c721c0c207ul, 0xeada7dd6cde0eb1eul, 0xf57d4f7fee6ed178ul,
			0x06f067aa72176fbaul, 0x0a637dc5a2c898a6ul, 0x113f9804bef90daeul, 0x1b710b35131c471bul,
			0x28db77f523047d84ul, 0x32caab7b40c72493ul, 0x3c9ebe0a15c9bebcul, 0x431d67c49c100d4cul,
			0x4cc5d4becb3e42b6ul, 0x597f299cfc657e2aul, 0x5fcb6fab3ad6faecul, 0x6c44198c4a475817ul
		};

		private readonly byte[] block = new byte[BlockLength];

		/// <summary>
		/// This is the next free position in block. It stays below 128 between calls, because a
		/// full block is processed at once and ProcessBlock sets it back to 0.
		/// </summary>
		private int blockOff;

		/// <summary>
		/// This counts the padding that Finish feeds through Update as well, which is why Finish
		/// reads it before padding.
		/// </summary>
		private ulong byteCount;

		/// <summary>
		/// This is scratch space that is rebuilt from block at the start of every ProcessBlock, so
		/// it carries no state from one block to the next.
		/// </summary>
		private readonly ulong[] W = new ulong[80];

		protected ulong H1;

		protected ulong H2;

		protected ulong H3;

		protected ulong H4;

		protected ulong H5;

		protected ulong H6;

		protected ulong H7;

		protected ulong H8;

		protected LongDigest()
		{
			// Reset is virtual, so this call runs a subclass's override before that subclass's own
			// constructor body.
			this.Reset();
		}

		protected LongDigest(LongDigest t)
		{
			// W is left uncopied because ProcessBlock rebuilds it before every use, so the copy
			// carries on hashing exactly as t would.
			System.Array.Copy(t.block, this.block, BlockLength);
			this.blockOff = t.blockOff;
			this.byteCount = t.byteCount;
			this.H1 = t.H1;
			this.H2 = t.H2;
			this.H3 = t.H3;
			this.H4 = t.H4;
			this.H5 = t.H5;
			this.H6 = t.H6;
			this.H7 = t.H7;
			this.H8 = t.H8;
		}

		public abstract string AlgorithmName
		{
			get;
		}

		public abstract int GetDigestSize();

		public abstract int DoFinal(byte[] output, int outOff);

		public int GetByteLength()
		{
			return BlockLength;
		}

		public void Update(byte input)
		{
			this.block[this.blockOff++] = input;
			this.byteCount++;
			bool flag = this.blockOff == BlockLength;
			if (flag)
			{
				this.ProcessBlock();
			}
		}

		public void BlockUpdate(byte[] input, int inOff, int length)
		{
			for (int i = 0; i < length; i++)
			{
				this.Update(input[inOff + i]);
			}
		}

		/// <summary>Pads the message: a 1 bit, zeros, and the length in bits as a 128-bit big-endian number.</summary>
		public void Finish()
		{
			// The length in bits is byteCount times 8, as 128 bits over two words: the low word
			// loses the top three bits of byteCount and the high word keeps them. A byteCount of
			// 2^61 gives low 0 and high 1.
			ulong bitCountLow = this.byteCount << 3;
			ulong bitCountHigh = this.byteCount >> 61;
			this.Update(128);
			// Zeros run until 16 bytes remain for the length. If 0x80 landed past offset 111, the
			// zeros fill the block, which processes it, and go on in a fresh one. A 3-byte message
			// gets 0x80 at offset 3 and its length, 24, in the last byte.
			while (this.blockOff != BlockLength - 16)
			{
				this.Update(0);
			}
			BytePacker.UInt64ToBigEndian(bitCountHigh, this.block, BlockLength - 16);
			BytePacker.UInt64ToBigEndian(bitCountLow, this.block, BlockLength - 8);
			// blockOff is exactly 112 here, so the block is processed directly rather than through
			// Update.
			this.ProcessBlock();
		}

		public virtual void Reset()
		{
			System.Array.Clear(this.block, 0, BlockLength);
			this.blockOff = 0;
			this.byteCount = 0ul;
		}

		private static ulong Rotr(ulong x, int n)
		{
			// Every caller passes n between 1 and 63, so neither shift is by 0 or 64.
			return (x >> n) | (x << (64 - n));
		}

		private void ProcessBlock()
		{
			for (int t = 0; t < 16; t++)
			{
				ulong word = 0ul;
				for (int i = 0; i < 8; i++)
				{
					// This loads the block as sixteen big-endian 64-bit words.
					word = (word << 8) | this.block[t * 8 + i];
				}
				this.W[t] = word;
			}
			for (int t = 16; t < 80; t++)
			{
				ulong s0 = LongDigest.Rotr(this.W[t - 15], 1) ^ LongDigest.Rotr(this.W[t - 15], 8) ^ (this.W[t - 15] >> 7);
				ulong s1 = LongDigest.Rotr(this.W[t - 2], 19) ^ LongDigest.Rotr(this.W[t - 2], 61) ^ (this.W[t - 2] >> 6);
				this.W[t] = s1 + this.W[t - 7] + s0 + this.W[t - 16];
			}
			ulong a = this.H1;
			ulong b = this.H2;
			ulong c = this.H3;
			ulong d = this.H4;
			ulong e = this.H5;
			ulong f = this.H6;
			ulong g = this.H7;
			ulong h = this.H8;
			for (int t = 0; t < 80; t++)
			{
				ulong t1 = h + (LongDigest.Rotr(e, 14) ^ LongDigest.Rotr(e, 18) ^ LongDigest.Rotr(e, 41)) + ((e & f) ^ (~e & g)) + LongDigest.K[t] + this.W[t];
				ulong t2 = (LongDigest.Rotr(a, 28) ^ LongDigest.Rotr(a, 34) ^ LongDigest.Rotr(a, 39)) + ((a & b) ^ (a & c) ^ (b & c));
				h = g;
				g = f;
				f = e;
				e = d + t1;
				d = c;
				c = b;
				b = a;
				a = t1 + t2;
			}
			// Sums here and in the rounds wrap modulo 2^64 under C#'s default unchecked
			// arithmetic.
			this.H1 += a;
			this.H2 += b;
			this.H3 += c;
			this.H4 += d;
			this.H5 += e;
			this.H6 += f;
			this.H7 += g;
			this.H8 += h;
			this.blockOff = 0;
		}
	}
}
