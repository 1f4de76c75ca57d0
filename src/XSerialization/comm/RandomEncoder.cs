using System;

namespace com.obrefen.comm
{
	/// <summary>
	/// Simple random offset encoding: a random seed is written first, and each
	/// byte is offset by the pseudo-random sequence generated from that seed.
	/// </summary>
	
	public class RandomEncoder : Random
	{
		protected static RandomEncoder theInstance;
		
		/** Protected constructor; registers the singleton instance */
		protected RandomEncoder() {
			theInstance = this;
		}
		
		public static byte[] encode( byte[] bytes) {
			if( theInstance == null ) {
				new RandomEncoder();
			}
			return theInstance.e(bytes);
		}
		
		protected virtual byte[] e( byte[] bytes ) {
			// generate a random seed
			int seed = Next();
			Random r = new Random(seed);
			
			// Ten extra bytes hold two 0xff markers, then the seed.
			byte[] result = new byte[bytes.Length + 10];
			result[0] = (byte)0xff;
			result[1] = (byte)0xff;
			// The seed goes low byte first into bytes 2 to 9; Next() is never negative, so the
			// last four are always zero.
			for( int i = 2; i < 10; i++ ) {
				result[i] = (byte)(seed & 0xff);
				seed = seed >> 8;
			}
			
			for( int i = 0; i < bytes.Length; i++ ) {
				result[i+10] = (byte)((bytes[i] + r.Next()) & 0xff);
			}
			
			return result;
		}
	}
}
