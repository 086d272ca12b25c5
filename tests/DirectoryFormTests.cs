/*
 * Drives the main window on the shared UI thread, reaching its private controls and raising their
 * events as clicks would, then checks the listed rows, the status text, the title and the cache,
 * export and batch files the form writes. The constructor points the process's temp variable at a
 * fresh folder, and every file check reads from there. Row and SortedRows turn the list into
 * strings shaped like Seeded, so whole results compare in one assert whatever order the list is
 * in.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Office365AdUtil.Tests
{
	/// <summary>
	/// What a user does in the main window, against the directory stand-in of stubs/ (stubs/directory.sh).
	/// </summary>
	public class DirectoryFormTests : IDisposable
	{
		const string Root = "LDAP://localhost:3389/dc=example,dc=com";
		/// <summary>
		/// Each entry is an image key followed by every sub-item but the first, joined by bars as
		/// Row builds them, and they are listed in ordinal order so they compare directly with
		/// SortedRows.
		/// </summary>
		static readonly string[] Seeded =
		{
			"group|Staff|Sales Team|Everyone in sales|SalesTeam||sales@example.com|||",
			"user|Staff/Sales|Bob Brown||bbrown|bbrown@example.com||||",
			"user|Staff/Sales|Carol Clark|Sales|cclark|cclark@example.com|carol.clark@example.com|carol.clark@example.mail.onmicrosoft.com||",
			"user|Staff|Alice Adams|Head of staff|aadams|aadams@example.com|alice.adams@example.com||CN=DB01,CN=Databases,DC=example,DC=com|alice.adams@example.com aadams@example.com",
		};
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own folder and no
		/// cache, export or batch file carries over.
		/// </summary>
		readonly string temp = Path.Combine(Path.GetTempPath(), "O365Tests-" + Guid.NewGuid().ToString("N"));
		DirectoryForm form;

		public DirectoryFormTests()
		{
			Directory.CreateDirectory(temp);
			// Later reads of the cache, export and batch files all look in this folder.
			Environment.SetEnvironmentVariable("temp", temp);
		}

		public void Dispose()
		{
			if (form != null)
				Ui.Run(form.Dispose);
			// The recursive delete also removes every file the form wrote.
			Directory.Delete(temp, true);
		}

		string CacheFile { get { return Path.Combine(temp, "O365Mailaddress.txt"); } }
		ListView List { get { return Ui.Field<ListView>(form, "listView1"); } }
		string Status { get { return Ui.Field<Label>(form, "lblStatus").Text; } }

		static string Row(ListViewItem item)
		{
			// Skip(1) drops the item's own text. For example, Bob's item becomes
			// "user|Staff/Sales|Bob Brown||bbrown|…", the second Seeded line.
			return item.ImageKey + "|" + String.Join("|", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Select(s => s.Text));
		}

		string[] Rows()
		{
			return List.Items.Cast<ListViewItem>().Select(Row).ToArray();
		}

		string[] SortedRows()
		{
			// Ordinal order makes the comparison independent of culture and of whatever column the
			// list is sorted by.
			return Rows().OrderBy(r => r, StringComparer.Ordinal).ToArray();
		}

		// The search's completion handler puts the wait cursor back.
		bool SearchDone()
		{
			return form.Cursor == Cursors.Default;
		}

		void OpenAndWaitForSearch()
		{
			form = new DirectoryForm();
			form.Show();
			Ui.WaitFor(SearchDone);
		}

		// One cached row, not in the directory, ending in the trailing tab that DoWork writes.
		void WriteCache()
		{
			// The cache holds the root on its first line, then one tab-separated row per item.
			string row = "ldap://x/cn=Cached,dc=example,dc=com\tuser\t\tCached\t\tcached\tcached@example.com\t\t\t\t\t";
			File.WriteAllText(CacheFile, Root + Environment.NewLine + row + Environment.NewLine);
		}

		[Fact]
		public void NoCache_SearchListsSeededPersonsAndGroupAndWritesCache()
		{
			Ui.Run(() =>
			{
				OpenAndWaitForSearch();

				Assert.Equal("4 items found.", Status);
				// Only the four found entries are listed, so nothing comes from an earlier cache.
				Assert.Equal(Seeded, SortedRows());
				Assert.Equal(Root, form.Text);
				ListViewItem alice = List.Items.Cast<ListViewItem>().Single(i => i.SubItems[2].Text == "Alice Adams");
				// The Tag keeps the entry's full path, here with a lower-case scheme unlike Root.
				Assert.Equal("ldap://localhost:3389/cn=Alice Adams,ou=Staff,dc=example,dc=com", alice.Tag);
				string[] cache = File.ReadAllLines(CacheFile);
				Assert.Equal(Root, cache[0]);
				// One root line plus one line per found item: 1 + 4 = 5.
				Assert.Equal(5, cache.Length);
			});
		}

		[Fact]
		public void FreshCache_IsShownWithoutSearch_UntilRefresh()
		{
			Ui.Run(() =>
			{
				WriteCache();
				form = new DirectoryForm();
				// The cached row is listed before Show, so a fresh cache is read when the form is
				// built.
				Assert.Equal(new[] { "user||Cached||cached|cached@example.com||||" }, Rows());
				// The status reports the cache's age, which is 0 minutes because WriteCache has
				// just run.
				Assert.Equal("1 items, cached 0 minutes ago.", Status);

				// linkLabel1 starts a new search, which replaces the cached row with the four
				// found entries and rewrites the cache.
				Ui.ClickLink(Ui.Field<LinkLabel>(form, "linkLabel1"));
				Ui.WaitFor(SearchDone);
				Assert.Equal(Seeded, SortedRows());
				Assert.Equal(5, File.ReadAllLines(CacheFile).Length);
			});
		}

		[Fact]
		public void CacheOlderThanTenMinutes_IsIgnored()
		{
			Ui.Run(() =>
			{
				WriteCache();
				// Eleven minutes back is past the ten-minute limit, so the form searches instead
				// of showing the cached row.
				File.SetLastWriteTime(CacheFile, DateTime.Now.AddMinutes(-11));
				OpenAndWaitForSearch();
				Assert.Equal(Seeded, SortedRows());
			});
		}

		[Fact]
		public void ColumnClick_SortsAscendingThenDescendingThenByAnotherColumn()
		{
			Ui.Run(() =>
			{
				OpenAndWaitForSearch();
				Func<int, string[]> column = c => List.Items.Cast<ListViewItem>().Select(i => i.SubItems[c].Text).ToArray();

				// The first click on column 2 sorts ascending, a second click on it reverses the
				// order, and a click on column 4 sorts that column ascending.
				Ui.Raise(List, "OnColumnClick", new ColumnClickEventArgs(2));
				Assert.Equal(new[] { "Alice Adams", "Bob Brown", "Carol Clark", "Sales Team" }, column(2));
				Ui.Raise(List, "OnColumnClick", new ColumnClickEventArgs(2));
				Assert.Equal(new[] { "Sales Team", "Carol Clark", "Bob Brown", "Alice Adams" }, column(2));
				Ui.Raise(List, "OnColumnClick", new ColumnClickEventArgs(4));
				// Case is ignored, so SalesTeam comes after cclark even though capitals sort first
				// in ordinal order.
				Assert.Equal(new[] { "aadams", "bbrown", "cclark", "SalesTeam" }, column(4));
			});
		}

		[Fact]
		public void ExportEverything_WritesHeaderAndTabSeparatedRows()
		{
			Ui.Run(() =>
			{
				OpenAndWaitForSearch();
				// Mono cannot shell-open the written file and throws there; the file is written first.
				Record.Exception(() => Ui.ClickLink(Ui.Field<LinkLabel>(form, "linkLabel2")));

				// The header names ten columns and every field is followed by a tab, so each line
				// ends in a tab; 1 header + 4 rows = 5 lines.
				string[] lines = File.ReadAllLines(Path.Combine(temp, "O365Export.txt"));
				Assert.Equal("Class\tOU\tName\tDescription\tSam\tUpn\tEmail\tTarget Address\tMailbox Server\tProxy Addresses\t", lines[0]);
				// Empty fields are exported as a single space, as Bob's blank description and
				// address columns show.
				Assert.Contains("user\tStaff/Sales\tBob Brown\t \tbbrown\tbbrown@example.com\t \t \t \t \t", lines);
				Assert.Equal(5, lines.Length);
			});
		}

		[Fact]
		public void MigrationBatch_WritesUpnAndStrongPasswordForEachSelectedRow()
		{
			Ui.Run(() =>
			{
				OpenAndWaitForSearch();
				foreach (ListViewItem item in List.Items)
					item.Selected = item.SubItems[4].Text == "aadams" || item.SubItems[4].Text == "cclark";
				// The batch is written before the form tries to open it, and Record.Exception
				// absorbs a failure of that open.
				Record.Exception(() => Ui.ClickLink(Ui.Field<LinkLabel>(form, "linkLabel3")));

				string[] lines = File.ReadAllLines(Path.Combine(temp, "O365batch.txt"));
				Assert.Equal("EmailAddress,Password,ForceChangePassword", lines[0]);
				// Line order isn't fixed, so the first fields are sorted before comparing; they
				// match the UPN column of Seeded.
				Assert.Equal(new[] { "aadams@example.com", "cclark@example.com" }, lines.Skip(1).Select(l => l.Split(',')[0]).OrderBy(u => u));
				foreach (string line in lines.Skip(1))
				{
					string[] fields = line.Split(',');
					Assert.Equal(3, fields.Length);
					// Each password must pass the generator test's checks, including a length of
					// 10.
					PasswordGeneratorTests.AssertStrong(fields[1]);
					Assert.Equal("false", fields[2]);
				}
			});
		}

		[Fact]
		public void MigrationBatch_WhenTheFileCannotBeWritten_ReportsIt_AndOpensNoEarlierBatch()
		{
			Ui.Run(() =>
			{
				OpenAndWaitForSearch();
				List.Items[0].Selected = true;
				string batchFile = Path.Combine(temp, "O365batch.txt");
				File.WriteAllText(batchFile, "an earlier batch");
				// Holding the earlier batch open with no sharing makes the form's write fail, so
				// the link must show an Error box.
				using (new FileStream(batchFile, FileMode.Open, FileAccess.Read, FileShare.None))
				{
					// Opening the earlier file would throw under Mono, which cannot shell-open it.
					Assert.Equal("Error", Ui.CloseMessageBox(() => Ui.ClickLink(Ui.Field<LinkLabel>(form, "linkLabel3"))));
				}
			});
		}
	}
}
