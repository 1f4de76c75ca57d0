using System;

namespace com.obrefen.comm
{
	/// <summary>
	/// Static helpers that convert raw bytes to the standard Base64 alphabet with '=' padding, and
	/// back. The private constructor stops anyone creating an instance.
	/// </summary>
	public class Base64
	{
		
		/*******************  STATIC CONSTANTS  ** ******************/
		/** The equals sign (=) as a byte. */
		private static byte EQUALS_SIGN = (byte) '=';
	
		
		/** Preferred encoding. */
		private static byte[] ALPHABET = new byte[] { 
			(byte)'A', (byte)'B', (byte)'C', (byte)'D', (byte)'E', (byte)'F', (byte)'G', (byte)'H',
			(byte)'I', (byte)'J', (byte)'K', (byte)'L', (byte)'M', (byte)'N', (byte)'O', (byte)'P',
			(byte)'Q', (byte)'R', (byte)'S', (byte)'T', (byte)'U', (byte)'V', (byte)'W', (byte)'X',
			(byte)'Y', (byte)'Z', (byte)'a', (byte)'b', (byte)'c', (byte)'d', (byte)'e', (byte)'f',
			(byte)'g', (byte)'h', (byte)'i', (byte)'j', (byte)'k', (byte)'l', (byte)'m', (byte)'n',
			(byte)'o', (byte)'p', (byte)'q', (byte)'r', (byte)'s', (byte)'t', (byte)'u', (byte)'v',
			(byte)'w', (byte)'x', (byte)'y', (byte)'z', (byte)'0', (byte)'1', (byte)'2', (byte)'3',
			(byte)'4', (byte)'5', (byte)'6', (byte)'7', (byte)'8', (byte)'9', (byte)'+', (byte)'/' };
		
		/** Used in decoding. Please see the encoding method. */
		private static byte[] DECODABET = new byte[]
	  {
			 255,255,255,255,255,255,255,255,255,        // Decimal  0 -  8
			 254,254,                                    // Whitespace: Tab and Linefeed
			 255,255,                                    // Decimal 11 - 12
			 254,                                        // Whitespace: Carriage Return
			 255,255,255,255,255,255,255,255,255,255,255,255,255, // Decimal 14 - 26
			 255,255,255,255,255,                        // Decimal 27 - 31
			 254,                                        // Whitespace: Space
			 255,255,255,255,255,255,255,255,255,255,    // Decimal 33 - 42
			 62,                                         // Plus sign at decimal 43
			 255,255,255,                                // Decimal 44 - 46
			 63,                                         // Slash at decimal 47
			 52,53,54,55,56,57,58,59,60,61,              // Numbers zero through nine
			 255,255,255,                                // Decimal 58 - 60
			 253,                                        // Equals sign at decimal 61
			 255,255,255,                                // Decimal 62 - 64
			 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, // Letters 'A' through 'O'
			 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, // Letters 'P' through 'Z'
			 255,255,255,255,255,255,                    // Decimal 91 - 96
			 26, 27, 28, 29, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 40, // Letters 'a' through 'o'
			 41, 42, 43, 44, 45, 46, 47, 48, 49, 50, 51, // Letters 'p' through 'z'
			 255,255,255,255                             // Decimal 123 - 126
			 };
	  
		
		/***********************  CONSTRUCTORS  ******************/
		/** Defeats instantiation. */
		private Base64(){}
		
		/***********************  METHODS  ***********************/

		/*------------------------ PUBLIC METHODS ------------------------*/
		
	  /**
	   * Encodes the raw bytes in the source array.
	   * The source array unmolested.
	   * @param source a byte array full of data to encode.
	   * @return the base64-encoded data
	   */
		public static byte[] encode(byte[] source)
		{
			// The output length rounds up to whole 4-character groups. For example, 5 input bytes
			// give (5+2)/3*4 = 8 output bytes, and 0 bytes give an empty array.
			int slen = source.GetLength(0);
			// Convert slen bytes to a multiple of 3 
			byte[] outBuff = new byte[(slen + 2)/3 * 4];
			
			int srcOffset = 0;
			int destOffset = 0;
			for( ; slen > 0; slen -= 3 )
			{
				// The last group may hold only 1 or 2 bytes. Passing that count lets encode3to4
				// write '=' padding instead of reading past the end of the source.
				encode3to4( source, srcOffset, Math.Min( 3, slen ), outBuff, destOffset );
				srcOffset += 3;
				destOffset += 4;
			}
			return outBuff;
		}
		
		
	  /**
	   * Encodes three bytes of data, and returns the encoded data in a 4-byte array.
	   *
	   * @param numSigBytes the number of significant bytes in your array (1, 2, or 3)
	   * @param source the source byte array
	   * @param srcOffset the offset where to start reading from the source
	   * @param destination the destination byte array
	   * @param destOffset the offset where to start writing to the destination
	   * @return the destination byte[] array
	   */
		private static byte[] encode3to4( byte[] source, int srcOffset, int numSigBytes, byte[] destination, int destOffset )
		{
			// Packs up to three bytes into 24 bits, with the first byte highest. Missing bytes
			// count as zero, so the trailing sextets still hold valid indices. For example,
			// 'M','a' gives 0x4D6100.
			int inBuff =   ( numSigBytes > 0 ? (((source[ srcOffset     ] & 0xff) << 16) ) : 0 )
			             | ( numSigBytes > 1 ? (((source[ srcOffset + 1 ] & 0xff) <<  8) ) : 0 )
			             | ( numSigBytes > 2 ? (((source[ srcOffset + 2 ] & 0xff)      ) ) : 0 );
			
			switch( numSigBytes )
			{
				case 3:
					// No mask is needed on the top sextet because inBuff never exceeds 24 bits.
					// Every index stays in 0-63, inside ALPHABET.
					destination[ destOffset     ] = ALPHABET[(inBuff >> 18)       ];
					destination[ destOffset + 1 ] = ALPHABET[(inBuff >> 12) & 0x3f];
					destination[ destOffset + 2 ] = ALPHABET[(inBuff >>  6) & 0x3f];
					destination[ destOffset + 3 ] = ALPHABET[(inBuff      ) & 0x3f];
					return destination;
					
				case 2:
					// Two bytes carry 16 bits, which fill three characters. The fourth position is
					// padding.
					destination[ destOffset     ] = ALPHABET[(inBuff >> 18)       ];
					destination[ destOffset + 1 ] = ALPHABET[(inBuff >> 12) & 0x3f];
					destination[ destOffset + 2 ] = ALPHABET[(inBuff >>  6) & 0x3f];
					destination[ destOffset + 3 ] = EQUALS_SIGN;
					return destination;
					
				case 1:
					// One byte carries 8 bits, which fill two characters, followed by two '='.
					destination[ destOffset     ] = ALPHABET[(inBuff >> 18)       ];
					destination[ destOffset + 1 ] = ALPHABET[(inBuff >> 12) & 0x3f];
					destination[ destOffset + 2 ] = EQUALS_SIGN;
					destination[ destOffset + 3 ] = EQUALS_SIGN;
					return destination;
					
				// A count outside 1-3 writes nothing.
				default:
					return destination;
			} // end switch
		}

    /**
	   * Decodes four bytes from array <tt>source</tt>
	   * and writes the resulting bytes (up to three of them)
	   * to <tt>destination</tt>.
	   * The source and destination arrays can be manipulated
	   * anywhere along their length by specifying 
	   * <tt>srcOffset</tt> and <tt>destOffset</tt>.
	   * This method does not check to make sure your arrays
	   * are large enough to accomodate <tt>srcOffset</tt> + 4 for
	   * the <tt>source</tt> array or <tt>destOffset</tt> + 3 for
	   * the <tt>destination</tt> array.
	   * This method returns the actual number of bytes that 
	   * were converted from the base64 encoding.
	   *
	   *
	   * @param source the array to convert
	   * @param srcOffset the index where conversion begins
	   * @param destination the array to hold the conversion
	   * @param destOffset the index where output will be put
	   * @return the number of decoded bytes converted
	   */
		private static int decode4to3(byte[] source, int srcOffset, byte[] destination, int destOffset)
		{
			// Example: Dk==
			if (source[srcOffset + 2] == EQUALS_SIGN)
			{
				// Position 2 is tested before position 3 because a "xx==" group also has '=' at
				// position 3. Swapping the tests would decode it as two bytes.
				int outBuff = ((DECODABET[source[srcOffset]] & 0xFF) << 18)
						| ((DECODABET[source[srcOffset + 1]] & 0xFF) << 12);
		
				// In the default unchecked context, the cast keeps only the low 8 bits of the
				// shifted value.
				destination[destOffset] = (byte) (outBuff >> 16);
		
				return 1;
			}
			else if (source[srcOffset + 3] == EQUALS_SIGN)
			{
				// Example: DkL=
				int outBuff = ((DECODABET[source[srcOffset]] & 0xFF) << 18)
						| ((DECODABET[source[srcOffset + 1]] & 0xFF) << 12)
						| ((DECODABET[source[srcOffset + 2]] & 0xFF) << 6);
		
				// Three sextets give 18 bits, and only the top 16 form whole bytes.
				destination[destOffset] = (byte) (outBuff >> 16);
				destination[destOffset + 1] = (byte) (outBuff >> 8);
		
				return 2;
			}
			else
			{
				// Example: DkLE
				int outBuff =((DECODABET[source[srcOffset]] & 0xFF) << 18)
								  | ((DECODABET[source[srcOffset + 1]] & 0xFF) << 12)
								  | ((DECODABET[source[srcOffset + 2]] & 0xFF) << 6)
								  | ((DECODABET[source[srcOffset + 3]] & 0xFF));
			
			
				// Worked example: "TWFu" maps to 19, 22, 5, 46, which packs to 0x4D616E and yields
				// 'M','a','n'.
				destination[destOffset    ] = (byte) (outBuff >> 16);
				destination[destOffset + 1] = (byte) (outBuff >> 8);
				destination[destOffset + 2] = (byte) (outBuff);
			
				return 3;
			}
		}
		
		  /**
		   * Decodes Base64 data into a byte array. Use when the Base64 output was generated
		   * by encoding the entire input into one big string of text.
		   *
		   * @param source The Base64 encoded data
		   * @return decoded data
		   */
			public static byte[] decode(byte[] source)
			{
				// Input is read in groups of four from index 0. slen/4*3 is the most a whole group
				// can yield, for example 8 characters give 6 bytes.
				int slen = source.GetLength(0);
				// Estimate on array size
				byte[] outBuff = new byte[slen/4*3];
		
				// Indices used for pointers
				int srcPtr = 0; // target position in 
				int destPtr = 0; // target position in dest
				for( ; slen > 0; slen -= 4 )
				{
					// decode4to3 returns 1-3, so destPtr counts only the bytes really written.
					destPtr += decode4to3( source, srcPtr, outBuff, destPtr );
					srcPtr+=4;
				}
				// When there is no padding, destPtr equals the capacity and the buffer is returned
				// as is. Otherwise it is copied to the exact length, so "TWE=" yields 2 bytes, not
				// 3.
				if( destPtr >= outBuff.GetLength(0) )
					return outBuff;
				else
				{
					// Trim to the number of decoded bytes
					byte [] out2 = new byte[destPtr];
					Array.Copy(outBuff, 0, out2, 0, destPtr);
					return out2;
				}
			}

		  /**
		   * Calculates the source array into a byte array. Use when the 
		   * Base64 output was generated by breaking the input into multiple 
		   * lines of text. Works in the specified range (i.e. part of a big input stream)
		   *
		   * @param source The Base64 encoded data
		   * @param start starting position
		   * @param end ending position 
		   * @return decoded data
		   */
			public static byte[] decode(byte[] source, int start, int end)
			{
				// Reads the characters from start up to, but not including, end. The output still
				// begins at index 0.
				int slen = end - start;
				// Estimate on array size
				byte[] outBuff = new byte[slen/4*3];
		
				// Indices used for pointers
				int srcPtr = start; // target position in 
				int destPtr = 0; // target position in dest
				for( ; slen > 0; slen -= 4 )
				{
					destPtr += decode4to3( source, srcPtr, outBuff, destPtr );
					srcPtr+=4;
				}
				if( destPtr >= outBuff.GetLength(0) )
					return outBuff;
				else
				{
					// Trim to the number of decoded bytes
					byte [] out2 = new byte[destPtr];
					Array.Copy(outBuff, 0, out2, 0, destPtr);
					return out2;
				}
			} // end decode
		
		// end class Base64
	}
}
