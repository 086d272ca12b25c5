using System;
using System.Security.Cryptography;

namespace JALNOFEN
{
	/// <summary>
	/// Makes passwords for the migration batch file: plain CSV, so no comma and no quote.
	/// </summary>
	public class PasswordGenerator
	{
		private static readonly string[] charSets = { "ABCDEFGHIJKLMNOPQRSTUVWXYZ", "abcdefghijklmnopqrstuvwxyz", "0123456789", "!#$%&()*+-./:;<=>?@[]_{}" };
		private RandomNumberGenerator random = RandomNumberGenerator.Create();

		/// <summary>
		/// A password of the given length with at least one upper-case letter, lower-case letter,
		/// digit and symbol.
		/// </summary>
		public string StrongPassword(int length)
		{
			string allChars = String.Concat(charSets);
			char[] password = new char[length];
			for (int i = 0; i < length; i++)
			{
				// The first positions take one of each kind; the shuffle below mixes them in.
				string chars = i < charSets.Length ? charSets[i] : allChars;
				password[i] = chars[Next(chars.Length)];
			}
			for (int i = length - 1; i > 0; i--)
			{
				int j = Next(i + 1);
				char c = password[i];
				password[i] = password[j];
				password[j] = c;
			}
			return new string(password);
		}

		private int Next(int max)
		{
			byte[] bytes = new byte[4];
			random.GetBytes(bytes);
			return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)max);
		}
	}
}
