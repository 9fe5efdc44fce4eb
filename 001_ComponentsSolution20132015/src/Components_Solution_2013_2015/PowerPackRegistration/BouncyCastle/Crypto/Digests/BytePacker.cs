/*
 * Writes a 64-bit value into eight bytes, most significant byte first.
 */
namespace Org.BouncyCastle.Crypto.Digests
{
	internal static class BytePacker
	{
		public static void UInt64ToBigEndian(ulong n, byte[] bs, int off)
		{
			for (int i = 7; i >= 0; i--)
			{
				bs[off + i] = (byte)n;
				n >>= 8;
			}
		}
	}
}
