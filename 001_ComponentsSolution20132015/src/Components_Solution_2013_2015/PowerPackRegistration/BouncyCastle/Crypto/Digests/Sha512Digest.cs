/*
 * Computes a 64-byte SHA-512 hash on top of LongDigest, which buffers input and runs the
 * compression. This class adds only the output size, the final big-endian write of the eight
 * 64-bit state words, and the values those words reset to.
 */
namespace Org.BouncyCastle.Crypto.Digests
{
	public class Sha512Digest : LongDigest
	{
		private const int DigestLength = 64;

		public Sha512Digest()
		{
		}

		public Sha512Digest(Sha512Digest t) : base(t)
		{
		}

		public override string AlgorithmName
		{
			get
			{
				return StringTable.Get(1854);
			}
		}

		public override int GetDigestSize()
		{
			return DigestLength;
		}

		/// <summary>
		/// Pads through Finish, then writes H1..H8 as big-endian words into 64 bytes starting at
		/// outOff, so output must hold outOff + 64 bytes. It resets afterwards so the same instance
		/// can hash again.
		/// </summary>
		public override int DoFinal(byte[] output, int outOff)
		{
			this.Finish();
			BytePacker.UInt64ToBigEndian(this.H1, output, outOff);
			BytePacker.UInt64ToBigEndian(this.H2, output, outOff + 8);
			BytePacker.UInt64ToBigEndian(this.H3, output, outOff + 16);
			BytePacker.UInt64ToBigEndian(this.H4, output, outOff + 24);
			BytePacker.UInt64ToBigEndian(this.H5, output, outOff + 32);
			BytePacker.UInt64ToBigEndian(this.H6, output, outOff + 40);
			BytePacker.UInt64ToBigEndian(this.H7, output, outOff + 48);
			BytePacker.UInt64ToBigEndian(this.H8, output, outOff + 56);
			this.Reset();
			return DigestLength;
		}

		public override void Reset()
		{
			base.Reset();
			this.H1 = 7640891576956012808ul;
			this.H2 = 13503953896175478587ul;
			this.H3 = 4354685564936845355ul;
			this.H4 = 11912009170470909681ul;
			this.H5 = 5840696475078001361ul;
			this.H6 = 11170449401992604703ul;
			this.H7 = 2270897969802886507ul;
			this.H8 = 6620516959819538809ul;
		}
	}
}
