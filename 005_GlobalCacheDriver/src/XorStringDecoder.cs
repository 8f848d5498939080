internal static class XorStringDecoder
{
	private static readonly byte[] hashKey;

	static XorStringDecoder()
	{
		long num = -2753035589598748473L;
		hashKey = new byte[8];
		for (int i = 0; i < hashKey.Length; i++)
		{
			// Takes the lowest byte first, so the key holds the constant's bytes in little-endian
			// order.
			hashKey[i] = (byte)num;
			num >>= 8;
		}
	}

	public static string DecodeBase64Xor(string str)
	{
		byte[] array = System.Convert.FromBase64String(str);
		for (int i = 0; i < array.Length; i++)
		{
			// i & 7 repeats the eight-byte key across input of any length.
			array[i] ^= hashKey[i & 7];
		}
		return System.Text.Encoding.UTF8.GetString(array, 0, array.Length);
	}
}
