/*
 * Contract for random byte sources that accept seeding as bytes or a long.
 */
namespace Org.BouncyCastle.Crypto.Prng {
    public interface IRandomGenerator
    {
        void AddSeedMaterial(byte[] seed);
        void AddSeedMaterial(long seed);
        void NextBytes(byte[] bytes);
        void NextBytes(byte[] bytes, int start, int len);
	}
}
