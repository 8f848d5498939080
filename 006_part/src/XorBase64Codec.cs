using System;
using System.Text;

internal static class XorBase64Codec
{
	private static readonly byte[] key;

	static XorBase64Codec()
	{
		long num = 8494617236585897371L;
		key = new byte[8];
		for (int i = 0; i < key.Length; i++)
		{
			// Takes the lowest byte first, so the key holds the constant's bytes in little-endian
			// order.
			key[i] = (byte)num;
			num >>= 8;
		}
	}

	public static string DecodeText(string encoded)
	{
		// Invalid Base64 throws FormatException; null throws ArgumentNullException.
		byte[] array = Convert.FromBase64String(encoded);
		for (int i = 0; i < array.Length; i++)
		{
			// i & 7 cycles the key every 8 bytes, so input of any length works.
			array[i] ^= key[i & 7];
		}
		return Encoding.UTF8.GetString(array, 0, array.Length);
	}
}
