/*
 * Generates passwords and checks that each has ten characters, all four kinds, and no comma or
 * quote that would break the comma-separated batch file.
 */
using System.Linq;
using JALNOFEN;
using Xunit;

namespace Office365AdUtil.Tests
{
	public class PasswordGeneratorTests
	{
		internal static void AssertStrong(string password)
		{
			// The batch passwords checked through this helper are ten characters as well.
			Assert.Equal(10, password.Length);
			Assert.Contains(password, char.IsUpper);
			Assert.Contains(password, char.IsLower);
			Assert.Contains(password, char.IsDigit);
			Assert.Contains(password, c => !char.IsLetterOrDigit(c));
			Assert.DoesNotContain(password, c => c == ',' || c == '"' || c == '\'');
		}

		[Fact]
		public void StrongPassword_HasAllFourKindsAndNoCsvBreakingCharacters()
		{
			PasswordGenerator generator = new PasswordGenerator();
			string[] passwords = Enumerable.Range(0, 20).Select(i => generator.StrongPassword(10)).ToArray();
			foreach (string password in passwords)
				AssertStrong(password);
			// Twenty calls must give twenty different passwords.
			Assert.Equal(passwords.Length, passwords.Distinct().Count());
		}
	}
}
