/*
 * Encodes a byte array with three arrangement steps and then three in-place scrambling steps,
 * drawing random values from Next. The counters arrangeStep and scrambleStep choose the step; e
 * calls each method three times, which returns both counters to their start, so calling a step
 * alone leaves the next e call mid-cycle.
 */
using System;
using com.obrefen.comm;

namespace com.obrefen.mta.permission
{
	/// <summary>
	/// Summary description for MTAPermission.
	/// </summary>
	class MTAPermission : RandomEncoder
	{
		public static XSerializationContext.Serializer getSerializer()
		{
			MTAPermission foo = new MTAPermission();

			return null;
		}

		#region Initialization

		private int arrangeStep; 
		private int scrambleStep; 
		private char[] header = new char[8]; 
		private int[] xor = new int[4]; 
		private int[] prevMask = new int[4];
		private int[] currMask = new int[4];
		private int[] nextMask = new int[4];
		protected MTAPermission()
		{
			init();
		}

		/// <summary>
		/// Fills the header and the four-entry key and mask tables; only the final values matter,
		/// not the order of assignment.
		/// </summary>
		private void init()
		{
			this.arrangeStep = 1;
			this.scrambleStep = 4;
			this.header[3] = '|';
			this.header[1] = '1';
			this.header[0] = 'D';
			this.header[4] = 'P';
			this.header[5] = 'a';
			this.header[6] = 'f';
			this.header[7] = 'f';
			this.header[2] = 'g';
			this.nextMask[2] = 3;
			this.xor[3] = this.nextMask[1] = 9;
			this.nextMask[0] = 10;
			this.nextMask[3] = 34;
			this.prevMask[2] = 48;
			this.currMask[0] = (this.currMask[3] = 85);
			this.currMask[1] = 102;
			this.xor[2] = 117;
			this.prevMask[3] = 136;
			this.prevMask[1] = 144;
			this.prevMask[0] = 160;
			this.xor[1] = 170;
			this.currMask[2] = 204;
			this.xor[0] = 214;
		}
		#endregion
		#region Encoding
		protected byte[] arrange(byte[] bytes)
		{
			byte[] array = null;
			int step = this.arrangeStep;
			switch (step)
			{
				case 1:
				{
					// Layout: eight header bytes mixed with the clock, one length byte, the
					// payload, then 1 + Next(3) padding bytes.
					array = new byte[bytes.Length + 10 + this.Next(3)];
					long stamp = DateTime.Now.ToBinary();
					for (int j = 0; j < array.Length; j++)
					{
						if (j < 8)
						{
							array[j] = (byte)(((long) this.header[j] + (stamp >> 64 - 8 * j)) & 255L);
						}
						else if (j == 8)
						{
							// The length is stored modulo 256 after adding 74, so a 5-byte payload
							// writes 79.
							array[j] = (byte)(bytes.Length + 74 & 255);
			  			}
						else if (j < bytes.Length + 9)
						{
							array[j] = bytes[j - 9];
						}
						else
						{
							array[j] = (byte)(this.Next(31) % 95 + 32);
						}
					}
				}
					break;
				case 2:
				{
					array = new byte[bytes.Length];
					// Places input bytes at stride 3 and restarts at the next column on overflow;
					// for 7 bytes the targets are 0,3,6,1,4,2,5.
					int column = 0;
					int position = 0;
					for (int k = 0; k < bytes.Length; k++)
					{
						array[position] = bytes[k];
						position += 3;
						if (position >= bytes.Length)
						{
							position = (column += 1);
						}
					}
				}
					break;
				case 3:
				{
					array = new byte[bytes.Length + 3];
					array[0] = (array[1] = 255);
					int source = this.Next(4);
					// Spreads the start offset's four low bits to bits 7, 5, 3 and 1; a start of 5
					// gives 34.
					array[2] = (byte)((source & 8) << 4 | (source & 4) << 3 | (source & 2) << 2 | (source & 1) << 1);
					for (int k = 3; k < array.Length; k++)
					{
						if (source >= bytes.Length)
						{
							source -= bytes.Length;
						}
						array[k] = bytes[source];
						source++;
					}
					// Reset to 0 so the increment below brings the cycle back to step 1.
					this.arrangeStep = 0;
				}
					break;
			}
			this.arrangeStep++;
			return array;
		}

		protected void scramble(byte[] bytes)
		{
			switch (this.scrambleStep)
			{
				case 4:
				{
					int shift = 0;
					// Skips the three-byte prefix and rotates each later byte right by 0 to 7 bits
					// in turn.
					for (int j = 3; j < bytes.Length; j++)
					{
						int value = (int) bytes[j] & 255;
						bytes[j] = (byte)((value >> shift | value << 8 - shift) & 255);
						if (++shift >= 8)
						{
							shift = 0;
						}
					}
				}
					break;
				case 5:
				{
					int choice = this.Next(2);
					// Records the key index in bits 4 and 0 of byte 2 before the XOR.
					bytes[2] |= (byte)((choice & 2) << 3 | choice & 1);
					int key = this.xor[choice];
					for (int k = 3; k < bytes.Length; k++)
					{
						bytes[k] ^= (byte) key;
					}
				}
					break;
				case 6:
				{
					int choice = this.Next(2);
					int prevBits = this.prevMask[choice];
					int currBits = this.currMask[choice];
					int nextBits = this.nextMask[choice];
					// Each output byte mixes masked bits of its left, own and right neighbours in
					// a ring over index 2 onward, with flags in place of byte 2.
					int flags = (int) bytes[2] & 255 | (choice & 2) << 5 | (choice & 1) << 2;
					int before = (int) bytes[bytes.Length - 1];
					int current = flags;
					for (int k = 3; k < bytes.Length; k++)
					{
						int after = (int) bytes[k];
						bytes[k - 1] = (byte)(before & prevBits | current & currBits | after & nextBits);
						before = current;
						current = after;
					}
					bytes[bytes.Length - 1] = (byte)(before & prevBits | current & currBits | flags & nextBits);
					// Set to 3 so the increment brings the cycle back to step 4.
					this.scrambleStep = 3;
				}
					break;
			}
			this.scrambleStep++;
		}

		protected override byte[] e(byte[] bytes)
		{
			bytes = this.arrange(bytes);
			bytes = this.arrange(bytes);
			bytes = this.arrange(bytes);
			this.scramble(bytes);
			this.scramble(bytes);
			this.scramble(bytes);
			return bytes;
		}
		#endregion
	}
}
