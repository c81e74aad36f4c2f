/*
 * Derives six-character codes from text by hashing it, summing the hash's 32-bit words and
 * spelling the sum in a 32-symbol alphabet. It also applies a repeating-key Vigenère shift over
 * digits and letters.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace JalreRio.Net
{
	internal class Hash
	{
		const string Alpha32 = "0123456789ACDEFGHJKLMNPQRTUVWXYZ";    //leaves out B, I, O, and S to avoid potential confusion with digits 8, 1, 0, and 5

		internal static string Alpha6(string signature, bool useMD5 = false)
		{
			if (string.IsNullOrEmpty(signature))
				return null;

			byte[] bytes = Encoding.ASCII.GetBytes(signature);
			byte[] hash = useMD5 ? MD5.Create().ComputeHash(bytes) : SHA1.Create().ComputeHash(bytes);

			// SHA-1's 20 bytes give five words and MD5's 16 bytes give four, hence the extra add
			// below.
			uint value = BitConverter.ToUInt32(hash, 0);
			value += BitConverter.ToUInt32(hash, 4);
			value += BitConverter.ToUInt32(hash, 8);
			value += BitConverter.ToUInt32(hash, 12);
			if (!useMD5)
				value += BitConverter.ToUInt32(hash, 16);

			return Alpha6(value);
		}

		internal static string Alpha6(uint value)
		{
			StringBuilder builder = new StringBuilder(16);
			for (int i = 0; i < 6; i++)
			{
				// Each character uses value mod 32, then six bits are dropped, so the sixth
				// character sees only the top two bits; for example, 33 gives "100000".
				builder.Append(Alpha32[(int)(value % Alpha32.Length)]);
				value >>= 6;
			}

			return builder.ToString();
		}

		internal static string Vigenere(string text, string key, bool decode = false)
		{
			string digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

			text = text.ToUpper();
			key = key.ToUpper();

			string table = digits + digits;

			StringBuilder builder = new StringBuilder();

			for (int i = 0; i < text.Length; i++)
			{
				int column = digits.IndexOf(key[i % key.Length]);
				int row = digits.IndexOf(text[i]);
				if (row < 0 || column < 0)
				{   //digit not found
					builder.Append(text[i]);
					continue;
				}

				// The doubled table keeps row+column (at most 70) and row-column+36 in range; key
				// 2 turns A (10) into C (12), and decoding C reads table[46], which is A.
				builder.Append(decode ? table[(row - column) + digits.Length] : table[row + column]);
			}

			return builder.ToString();
		}
	}
}
