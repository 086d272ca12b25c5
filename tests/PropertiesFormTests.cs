/*
 * Opens the properties window on one entry and reads its rows as name=value, checking single
 * values and each value of a multi-valued property.
 */
using System.Linq;
using System.Windows.Forms;
using JALNOFEN;
using Xunit;

namespace Office365AdUtil.Tests
{
	public class PropertiesFormTests
	{
		const string path = "LDAP://localhost:3389/cn=Alice Adams,ou=Staff,dc=example,dc=com";

		[Fact]
		public void ListsEveryPropertyValueOfTheEntry()
		{
			Ui.Run(() =>
			{
				using (PropertiesForm form = new PropertiesForm(new string[] { path }))
				{
					form.Show();
					string[] rows = Ui.Field<ListView>(form, "listView1").Items.Cast<ListViewItem>()
						.Select(i => i.SubItems[0].Text + "=" + i.SubItems[1].Text).ToArray();
					form.Close();

					Assert.Contains("samaccountname=aadams", rows);
					Assert.Contains("mail=alice.adams@example.com", rows);
					// The two proxyaddresses values appear as two separate rows under the same
					// name.
					Assert.Contains("proxyaddresses=SMTP:alice.adams@example.com", rows);
					Assert.Contains("proxyaddresses=smtp:aadams@example.com", rows);
					Assert.Contains("proxyaddresses=X400:c=US;a= ;p=Example;o=Exchange;s=Adams;g=Alice;", rows);
					// The comparison ignores case, because the title is whatever Path the entry
					// reports.
					Assert.Equal(path, form.Text, true);
				}
			});
		}
	}
}
