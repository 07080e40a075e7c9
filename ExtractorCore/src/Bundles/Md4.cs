/*
 * Computes a 16-byte MD4 digest of a whole byte array in one call, with no streaming state. The
 * message is padded to a multiple of 64 bytes, with a 0x80 marker and the bit length at the end.
 * Each 64-byte block is read as sixteen 32-bit words and mixed through three rounds of sixteen
 * steps. The block's starting state is then added back in. The final four state words are written
 * out in order.
 */
namespace ExtractorCore.Bundles;

/// <summary>
/// RFC 1320 MD4, used only for TypeTree type hashes.
/// </summary>
internal static class Md4
{
	private const uint InitialA = 0x67452301;
	private const uint InitialB = 0xefcdab89;
	private const uint InitialC = 0x98badcfe;
	private const uint InitialD = 0x10325476;

	private const uint Round2Constant = 0x5a827999;
	private const uint Round3Constant = 0x6ed9eba1;

	private static readonly int[] Round3Order = { 0, 8, 4, 12, 2, 10, 6, 14, 1, 9, 5, 13, 3, 11, 7, 15 };

	public static byte[] Hash(byte[] message)
	{
		uint a = InitialA;
		uint b = InitialB;
		uint c = InitialC;
		uint d = InitialD;

		int messageLength = message.Length;
		// The padded length leaves room for the marker byte and the 8-byte length. A 0-byte
		// message pads to 64 bytes, a 55-byte message pads to 64, and a 56-byte message needs 128.
		int paddedMessageLength = ((messageLength + 8) / 64 + 1) * 64;

		var paddedMessage = new byte[paddedMessageLength];
		Array.Copy(message, paddedMessage, messageLength);

		paddedMessage[messageLength] = 0x80;
		ulong messageLengthBits = (ulong)messageLength * 8;
		// The bit count is written low byte first into the last 8 bytes.
		for (int i = 0; i < 8; i++)
		{
			paddedMessage[paddedMessageLength - 8 + i] = (byte)(messageLengthBits >> (8 * i));
		}

		var x = new uint[16];

		for (int offset = 0; offset < paddedMessageLength; offset += 64)
		{
			for (int i = 0; i < 16; i++)
			{
				x[i] = BitConverter.ToUInt32(paddedMessage, offset + i * 4);
			}

			// The state at the start of the block is saved so it can be added back after the three
			// rounds.
			uint aa = a;
			uint bb = b;
			uint cc = c;
			uint dd = d;

			for (int i = 0; i < 16; i += 4)
			{
				a = RotateLeft(a + F(b, c, d) + x[i], 3);
				d = RotateLeft(d + F(a, b, c) + x[i + 1], 7);
				c = RotateLeft(c + F(d, a, b) + x[i + 2], 11);
				b = RotateLeft(b + F(c, d, a) + x[i + 3], 19);
			}

			// Round two reads the words by column (i, i+4, i+8, i+12), while round one reads them
			// in order.
			for (int i = 0; i < 4; i++)
			{
				a = RotateLeft(a + G(b, c, d) + x[i] + Round2Constant, 3);
				d = RotateLeft(d + G(a, b, c) + x[i + 4] + Round2Constant, 5);
				c = RotateLeft(c + G(d, a, b) + x[i + 8] + Round2Constant, 9);
				b = RotateLeft(b + G(c, d, a) + x[i + 12] + Round2Constant, 13);
			}

			// Round three reads the words in the fixed order given by Round3Order.
			for (int i = 0; i < 16; i += 4)
			{
				a = RotateLeft(a + H(b, c, d) + x[Round3Order[i]] + Round3Constant, 3);
				d = RotateLeft(d + H(a, b, c) + x[Round3Order[i + 1]] + Round3Constant, 9);
				c = RotateLeft(c + H(d, a, b) + x[Round3Order[i + 2]] + Round3Constant, 11);
				b = RotateLeft(b + H(c, d, a) + x[Round3Order[i + 3]] + Round3Constant, 15);
			}

			a += aa;
			b += bb;
			c += cc;
			d += dd;
		}

		var result = new byte[16];
		BitConverter.GetBytes(a).CopyTo(result, 0);
		BitConverter.GetBytes(b).CopyTo(result, 4);
		BitConverter.GetBytes(c).CopyTo(result, 8);
		BitConverter.GetBytes(d).CopyTo(result, 12);
		return result;
	}

	private static uint F(uint x, uint y, uint z) => (x & y) | (~x & z);

	private static uint G(uint x, uint y, uint z) => (x & y) | (x & z) | (y & z);

	private static uint H(uint x, uint y, uint z) => x ^ y ^ z;

	private static uint RotateLeft(uint value, int bits) => (value << bits) | (value >> (32 - bits));
}
