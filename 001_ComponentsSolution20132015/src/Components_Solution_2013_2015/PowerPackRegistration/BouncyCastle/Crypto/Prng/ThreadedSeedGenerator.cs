/*
 * Builds seed bytes from thread scheduling timing: a thread-pool worker keeps incrementing a
 * shared counter, and the caller samples the counter each time it has moved. In fast mode each
 * sample gives a whole byte; otherwise each sample gives one bit, and eight samples fill a byte.
 */
using System;
using System.Threading;

namespace Org.BouncyCastle.Crypto.Prng
{
	public class ThreadedSeedGenerator
	{
		public byte[] GenerateSeed(int numBytes, bool fast)
		{
			return new ThreadedSeedGenerator.SeedGenerator().GenerateSeed(numBytes, fast);
		}

		private class SeedGenerator
		{
			private volatile int counter = 0;

			private volatile bool stop = false;

			private void Run(object ignored)
			{
				while (!this.stop)
				{
					this.counter++;
				}
			}

			public byte[] GenerateSeed(int numBytes, bool fast)
			{
				this.counter = 0;
				this.stop = false;
				byte[] result = new byte[numBytes];
				int last = 0;
				// Example: numBytes 4 with fast false takes 32 samples, and sample i shifts its
				// low bit into byte i / 8.
				int end = fast ? numBytes : (numBytes * 8);
				ThreadPool.QueueUserWorkItem(new WaitCallback(this.Run));
				for (int i = 0; i < end; i++)
				{
					while (this.counter == last)
					{
						try
						{
							Thread.Sleep(1);
						}
						catch (Exception)
						{
						}
					}
					last = this.counter;
					if (fast)
					{
						result[i] = (byte)last;
					}
					else
					{
						int bytePos = i / 8;
						result[bytePos] = (byte)((result[bytePos] << 1) | (last & 1));
					}
				}
				this.stop = true;
				return result;
			}
		}
	}
}
