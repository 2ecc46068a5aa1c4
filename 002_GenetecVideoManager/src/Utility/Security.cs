/*
 * Undoes a character XOR by trimming the text, then applying one constant to even positions and
 * another to odd positions.
 */
using System;

namespace GenetecVideoManager.Utility
{
	public static class Security
	{
		/// <summary>
		/// Simple decrypting function that XOR each pair of character by a small amount
		/// </summary>
		public static string Decrypt(string what)
		{
			// Null or empty input comes back unchanged and is not trimmed.
			if (what == null || what.Length == 0)
			{
				return what;
			}

			// Positions are counted after trimming, so surrounding whitespace changes which
			// constant each character gets.
			what = what.Trim();
			var chars = what.ToCharArray();
			for (var i = 0; i < what.Length; i += 2)
			{
				chars[i] ^= Convert.ToChar(0x1a);
				// An odd-length string has no partner for its last character.
				if (i + 1 < what.Length)
				{
					chars[i + 1] ^= Convert.ToChar(0x03);
				}
			}

			return new string(chars).ToString();
		}
	}
}
