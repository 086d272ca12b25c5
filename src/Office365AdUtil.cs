/*
 * Reads all groups and person users from Active Directory on a background worker, writes them as
 * tab-separated rows to a cache file in the temp folder, and fills the list view from that file.
 * The cache file is the only handoff between the worker thread and the UI: LoadCache runs at
 * startup and again after each refresh, and a refresh is started only when the cache was missing,
 * older than ten minutes or empty. Users can sort by column, export the list to a text file, or
 * export selected entries as a CSV of UPNs with generated passwords. UpdateUtil separately
 * compares the product version with a version string downloaded on its own thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using System.DirectoryServices;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Threading;
using JALNOFEN;

namespace Office365AdUtil
{
    public class DirectoryForm : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private ListView listView1;
        private ColumnHeader colName;
        private ColumnHeader colEmail;
        private ColumnHeader colSam;
        private ColumnHeader colUpn;
        private ColumnHeader colImg;
        private ColumnHeader colProxy;
        private BackgroundWorker bwSearchAd;
        private Label lblStatus;
        private LinkLabel linkLabel1;
        private LinkLabel linkLabel2;
        private ImageList imageList1;
		private ColumnHeader colTarget;
		private ListViewColumnSorter lvwColumnSorter = new ListViewColumnSorter();
		private String cacheFile = Environment.ExpandEnvironmentVariables("%temp%\\O365Mailaddress.txt");
		private String exportFile = Environment.ExpandEnvironmentVariables("%temp%\\O365Export.txt");
		private String batchFile = Environment.ExpandEnvironmentVariables("%temp%\\O365batch.txt");
		private ColumnHeader colPath;
		private LinkLabel linkLabel3;
		private ColumnHeader colMbxSrv;
		private ColumnHeader colDescription;

        /// <summary>
        /// The sorter is assigned before LoadCache so cached rows follow the current sort order; an
        /// empty list after loading triggers a fresh directory search.
        /// </summary>
        public DirectoryForm()
        {
            InitializeComponent();
			// Load cache
			listView1.ListViewItemSorter = lvwColumnSorter;
			LoadCache();

			// Initiate refresh
			if(listView1.Items.Count == 0)
				bwSearchInit();
        }

		private void button1_Click(object sender, EventArgs e)
		{
			
			bwSearchInit();
		}

		/// <summary>
		/// Returns without touching the list when the file is missing or more than 10 minutes old,
		/// which leaves the list empty so the caller starts a refresh.
		/// </summary>
		private void LoadCache()
		{
			System.IO.FileInfo fileInfo = new System.IO.FileInfo(cacheFile);
			if (!fileInfo.Exists)
				return;

			TimeSpan timeSpan = DateTime.Now.Subtract(fileInfo.LastWriteTime);
			if (timeSpan.TotalMinutes > 10)
				return;

			string[] lines = System.IO.File.ReadAllLines(cacheFile);
			if (lines.Length > 0)
			{
				// Line 0 title, the rows from line 1
				this.Text = lines[0];

				for (int i = 1; i < lines.Length; i++)
				{
					string[] columns = lines[i].Split('\t');
					// Rows with fewer than 7 tab-separated fields are skipped.
					if (columns.Length >= 7) // There should be atleast 7 columns to import
					{
						ListViewItem item = new ListViewItem();
						item.Tag = columns[0];
						item.ImageKey = columns[1];
						// Every row ends with a tab, so the last split element is empty and is
						// left out. A full row splits into 12 parts: path goes to Tag, class to
						// ImageKey, and parts 2 to 10 become subitems after the empty item text,
						// lining up with columns OU through Proxy Addresses.
						for (int columnIndex = 2; columnIndex < columns.Length - 1; columnIndex++)
							item.SubItems.Add(columns[columnIndex]);
						listView1.Items.Add(item);
					}
				}
			}
			lblStatus.Text = listView1.Items.Count.ToString() + " items, cached " + ((int)timeSpan.TotalMinutes).ToString() + " minutes ago.";
		}

		// Sort
		private void listView1_ColumnClick(object sender, ColumnClickEventArgs e)
		{
			// Clicking the current sort column flips the direction; any other column becomes the
			// sort column, ascending.
			if (e.Column == lvwColumnSorter.SortColumn)
			{
				// Reverse the current sort direction for this column.
				if (lvwColumnSorter.Order == SortOrder.Ascending)
				{
					lvwColumnSorter.Order = SortOrder.Descending;
				}
				else
				{
					lvwColumnSorter.Order = SortOrder.Ascending;
				}
			}
			else
			{
				// Set the column number that is to be sorted; default to ascending.
				lvwColumnSorter.SortColumn = e.Column;
				lvwColumnSorter.Order = SortOrder.Ascending;
			}

			// Perform the sort with these new sort options.
			this.listView1.Sort();

		}


		/// <summary>
		/// Clears the list first so the UI shows no stale rows; the IsBusy check prevents
		/// RunWorkerAsync from being called while a search is still running.
		/// </summary>
		private void bwSearchInit()
		{
			if (bwSearchAd.IsBusy)
			{
				MessageBox.Show("A refresh is already running in the background.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			listView1.Items.Clear();
			this.Cursor = Cursors.WaitCursor;
			bwSearchAd.RunWorkerAsync();
		}

		/// <summary>
		/// Runs on the worker thread, so it touches no controls; progress text goes through
		/// ReportProgress and the outcome through e.Result.
		/// </summary>
		private void bwSearchAd_DoWork(object sender, DoWorkEventArgs e)
		{
			bwSearchAd.ReportProgress(0, "Connecting to directory...");
			try
			{
				DirectoryEntry directoryEntry = AdUtil.GetRootDirectoryEntry();
				DirectorySearcher directorySearcher = new DirectorySearcher();
				directorySearcher.SearchRoot = directoryEntry;
				// Matches any group, or a user whose objectCategory is person, which keeps
				// computer accounts out.
				directorySearcher.Filter = "(|(objectClass=group)(&(objectClass=user)(objectCategory=person)))";
				SearchResultCollection results = directorySearcher.FindAll();

				// Create report
				StringBuilder sb = new StringBuilder();
				sb.AppendLine(directoryEntry.Path);

				int itemsFound = 0;
				foreach (SearchResult result in results) // Each group or user
				{
					itemsFound++;
					bwSearchAd.ReportProgress(0, itemsFound.ToString() + " items found.");
					DirectoryEntry entry = result.GetDirectoryEntry();
					// Refresh to see property changes
					entry.RefreshCache();

					// Create row
					sb.Append(entry.Path + "\t");
					sb.Append(entry.SchemaClassName + "\t");
					sb.Append(GetOuString(entry.Path) + "\t");
					sb.Append(GetSimpleProperty(entry, "cn") + "\t");
					sb.Append(GetSimpleProperty(entry, "description") + "\t");
					sb.Append(GetSimpleProperty(entry, "samAccountName") + "\t");
					sb.Append(GetSimpleProperty(entry, "userPrincipalName") + "\t");
					sb.Append(GetSimpleProperty(entry, "mail") + "\t");
					// Replace is case-sensitive, so only the exact upper-case "SMTP:" prefix is
					// removed.
					sb.Append(GetSimpleProperty(entry, "targetAddress").Replace("SMTP:", "") + "\t");
					sb.Append(GetSimpleProperty(entry, "homeMDB") + "\t");

					String proxyAddresses = "";
					// Keeps only entries starting with "smtp:" in any case, strips that prefix and
					// joins them with spaces; "SMTP:a@x smtp:b@x X500:..." becomes "a@x b@x".
					PropertyValueCollection propertyValues = entry.Properties["proxyAddresses"];
					if (propertyValues != null)
						for (int i = 0; i < propertyValues.Count; i++)
							if (propertyValues[i].ToString().ToLower().StartsWith("smtp:"))
								proxyAddresses += " " + propertyValues[i].ToString().Substring("smtp:".Length);

					sb.Append(proxyAddresses.Trim() + "\t");
					sb.AppendLine();
				} // Next row
				results.Dispose();
				directorySearcher.Dispose();
				directoryEntry.Dispose();

				System.IO.File.WriteAllText(cacheFile, sb.ToString());
				e.Result = "";
			}
			catch (Exception ex)
			{
				// The exception is handed to the completed handler instead of being rethrown, and
				// the cache file is left unchanged.
				e.Result = ex;
			}
		}

		/// <summary>
		/// Runs on the UI thread; after success it reloads the rows from the cache file just
		/// written and then replaces LoadCache's "cached" status text.
		/// </summary>
		private void bwSearchAd_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			this.Cursor = Cursors.Default;
			if (e.Result is Exception)
			{
				lblStatus.Text = "An error occured!";
				MessageBox.Show("Cannot read from Active Directory.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			LoadCache();
			lblStatus.Text = listView1.Items.Count.ToString() + " items found.";
		}

		private void bwSearchAd_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			lblStatus.Text = (string)e.UserState;
		}

		private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			bwSearchInit();
		}

		/// <summary>
		/// The header starts with "Class" in place of the empty icon column, and each row starts
		/// with its ImageKey, so the column count matches the header.
		/// </summary>
		private void linkLabel2_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("Class\t");
			for (int columnIndex = 1; columnIndex < listView1.Columns.Count; columnIndex++)
				sb.Append(listView1.Columns[columnIndex].Text + "\t");
			sb.Append(Environment.NewLine);
			
			foreach (ListViewItem item in listView1.Items)
			{
				sb.Append(item.ImageKey + "\t");
				for (int i = 1; i < item.SubItems.Count; i++)
				{
					// Fix empty cells for Excel import
					if (item.SubItems[i].Text == "")
						sb.Append(" \t");
					else
						sb.Append(item.SubItems[i].Text + "\t");
				}
				sb.Append(Environment.NewLine);
			}
			try { System.IO.File.WriteAllText(exportFile, sb.ToString()); }
			catch
			{
				MessageBox.Show("Cannot write " + exportFile + ".", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			System.IO.FileInfo fileInfo = new System.IO.FileInfo(exportFile);
			if (fileInfo.Exists)
			{
				ProcessStartInfo proc = new ProcessStartInfo();
				proc.FileName = exportFile;
				proc.UseShellExecute = true;
				Process.Start(proc);
			}
		}

		private string GetSuffix(string email)
		{
			string temp = "";
			int index = email.IndexOf('@');
			if (index > 0)
				temp = email.Substring(index);
			return temp;
		}

		private string GetOuString(string ldapPath)
		{
			String result = "";
			if (ldapPath.ToUpper().StartsWith("LDAP://")) // Remove start
			{
				String[] items = ldapPath.Substring("LDAP://".Length).Split(',');
				for (int i = items.Length - 1; i >=0 ; i--)
					if (items[i].ToUpper().StartsWith("OU="))
						result += "/" + items[i].Substring("OU=".Length);
			}

			if (result.StartsWith("/"))
				result = result.Substring(1);
			return result;
		}

		/// <summary>
		/// Returns only the first value of a multi-valued property, or "" when the property is
		/// absent or has no values.
		/// </summary>
		private string GetSimpleProperty(DirectoryEntry de, string propertyName)
		{
			PropertyValueCollection propertyValues = de.Properties[propertyName];
			if (propertyValues != null && propertyValues.Count > 0)
				return propertyValues[0].ToString();
			return "";
		}

		private void listView1_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			if (listView1.SelectedItems.Count > 0)
			{
				// Tag holds the entry's directory path as loaded from column 0 of the cache.
				string path = listView1.SelectedItems[0].Tag.ToString();
				PropertiesForm propertiesForm = new PropertiesForm(new string[] { path});
				propertiesForm.ShowDialog();
			}
		}

		/// <summary>
		/// Writes one CSV line per selected item with its UPN, a password from
		/// PasswordGenerator.StrongPassword(10) and "false", then opens the file with the shell's
		/// default handler.
		/// </summary>
		private void linkLabel3_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			if (listView1.SelectedItems.Count <= 0)
			{
				MessageBox.Show("Select one ore more items first.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			PasswordGenerator pwdGenerator = new PasswordGenerator();
			string content = "EmailAddress,Password,ForceChangePassword" + Environment.NewLine;
			foreach (ListViewItem item in listView1.SelectedItems)
			{
				// colUpn.Index is 5, the subitem that LoadCache fills from the userPrincipalName
				// field.
				content += item.SubItems[colUpn.Index].Text + "," + pwdGenerator.StrongPassword(10) + ",false" + Environment.NewLine;
			}
			try { System.IO.File.WriteAllText(batchFile, content); }
			catch
			{
				MessageBox.Show("Cannot write " + batchFile + ".", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			System.IO.FileInfo fileInfo = new System.IO.FileInfo(batchFile);
			if (fileInfo.Exists)
			{
				ProcessStartInfo proc = new ProcessStartInfo();
				proc.FileName = batchFile;
				proc.UseShellExecute = true;
				Process.Start(proc);
			}
		}

		

		private void DirectoryForm_Load(object sender, EventArgs e)
		{

		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#region Windows Form Designer generated code

		/// <summary>
		/// The order of columns added to listView1 must match the field order written by
		/// bwSearchAd_DoWork; the image keys "group" and "user" match the SchemaClassName values
		/// stored as ImageKey.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DirectoryForm));
			this.listView1 = new System.Windows.Forms.ListView();
			this.colImg = new System.Windows.Forms.ColumnHeader();
			this.colName = new System.Windows.Forms.ColumnHeader();
			this.colSam = new System.Windows.Forms.ColumnHeader();
			this.colUpn = new System.Windows.Forms.ColumnHeader();
			this.colEmail = new System.Windows.Forms.ColumnHeader();
			this.colTarget = new System.Windows.Forms.ColumnHeader();
			this.colProxy = new System.Windows.Forms.ColumnHeader();
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.bwSearchAd = new System.ComponentModel.BackgroundWorker();
			this.lblStatus = new System.Windows.Forms.Label();
			this.linkLabel1 = new System.Windows.Forms.LinkLabel();
			this.linkLabel2 = new System.Windows.Forms.LinkLabel();
			this.colPath = new System.Windows.Forms.ColumnHeader();
			this.linkLabel3 = new System.Windows.Forms.LinkLabel();
			this.colMbxSrv = new System.Windows.Forms.ColumnHeader();
			this.colDescription = new System.Windows.Forms.ColumnHeader();
			this.SuspendLayout();
			// 
			// listView1
			// 
			this.listView1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colImg,
            this.colPath,
            this.colName,
            this.colDescription,
            this.colSam,
            this.colUpn,
            this.colEmail,
            this.colTarget,
			this.colMbxSrv,
            this.colProxy});
			this.listView1.FullRowSelect = true;
			this.listView1.Location = new System.Drawing.Point(12, 15);
			this.listView1.Name = "listView1";
			this.listView1.Size = new System.Drawing.Size(870, 295);
			this.listView1.SmallImageList = this.imageList1;
			this.listView1.TabIndex = 2;
			this.listView1.UseCompatibleStateImageBehavior = false;
			this.listView1.View = System.Windows.Forms.View.Details;
			this.listView1.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.listView1_ColumnClick);
			this.listView1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.listView1_MouseDoubleClick);
			// 
			// colImg
			// 
			this.colImg.Text = "";
			this.colImg.Width = 22;
			// 
			// colName
			// 
			this.colName.Text = "Name";
			this.colName.Width = 100;
			// 
			// colSam
			// 
			this.colSam.Text = "Sam";
			this.colSam.Width = 100;
			// 
			// colUpn
			// 
			this.colUpn.Text = "Upn";
			this.colUpn.Width = 100;
			// 
			// colEmail
			// 
			this.colEmail.Text = "Email";
			this.colEmail.Width = 100;
			// 
			// colTarget
			// 
			this.colTarget.Text = "Target Address";
			this.colTarget.Width = 100;
			// 
			// colProxy
			// 
			this.colProxy.Text = "Proxy Addresses";
			this.colProxy.Width = 100;
			// 
			// imageList1
			// 
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList1.Images.SetKeyName(0, "group");
			this.imageList1.Images.SetKeyName(1, "user");
			// 
			// bwSearchAd
			// 
			this.bwSearchAd.WorkerReportsProgress = true;
			this.bwSearchAd.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bwSearchAd_DoWork);
			this.bwSearchAd.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.bwSearchAd_ProgressChanged);
			this.bwSearchAd.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bwSearchAd_RunWorkerCompleted);
			// 
			// lblStatus
			// 
			this.lblStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.lblStatus.AutoSize = true;
			this.lblStatus.Location = new System.Drawing.Point(12, 313);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(47, 13);
			this.lblStatus.TabIndex = 4;
			this.lblStatus.Text = "lblStatus";
			// 
			// linkLabel1
			// 
			this.linkLabel1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.linkLabel1.AutoSize = true;
			this.linkLabel1.Location = new System.Drawing.Point(838, 313);
			this.linkLabel1.Name = "linkLabel1";
			this.linkLabel1.Size = new System.Drawing.Size(44, 13);
			this.linkLabel1.TabIndex = 5;
			this.linkLabel1.TabStop = true;
			this.linkLabel1.Text = "Refresh";
			this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
			// 
			// linkLabel2
			// 
			this.linkLabel2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.linkLabel2.AutoSize = true;
			this.linkLabel2.Location = new System.Drawing.Point(743, 313);
			this.linkLabel2.Name = "linkLabel2";
			this.linkLabel2.Size = new System.Drawing.Size(89, 13);
			this.linkLabel2.TabIndex = 6;
			this.linkLabel2.TabStop = true;
			this.linkLabel2.Text = "Export everything";
			this.linkLabel2.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel2_LinkClicked);
			// 
			// colPath
			// 
			this.colPath.Text = "OU";
			this.colPath.Width = 100;
			// 
			// linkLabel3
			// 
			this.linkLabel3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.linkLabel3.AutoSize = true;
			this.linkLabel3.Location = new System.Drawing.Point(566, 313);
			this.linkLabel3.Name = "linkLabel3";
			this.linkLabel3.Size = new System.Drawing.Size(171, 13);
			this.linkLabel3.TabIndex = 7;
			this.linkLabel3.TabStop = true;
			this.linkLabel3.Text = "Export selection as migration batch";
			this.linkLabel3.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel3_LinkClicked);
			// 
			// colMbxSrv
			// 
			this.colMbxSrv.Text = "Mailbox Server";
			this.colMbxSrv.Width = 100;
			// 
			// colDescription
			// 
			this.colDescription.Text = "Description";
			this.colDescription.Width = 100;
			// 
			// DirectoryForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(894, 332);
			this.Controls.Add(this.linkLabel3);
			this.Controls.Add(this.linkLabel2);
			this.Controls.Add(this.linkLabel1);
			this.Controls.Add(this.lblStatus);
			this.Controls.Add(this.listView1);
			this.Name = "DirectoryForm";
			this.Text = "User Accounts";
			this.Load += new System.EventHandler(this.DirectoryForm_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

	

	
		#endregion
	}

	/// <summary>
	/// Each instance holds its own WebClient and the application id used to build the version-file
	/// name.
	/// </summary>
	class UpdateUtil
	{
		WebClient wc = new WebClient();
		private string appid = "";

		public UpdateUtil(string appid)
		{
            this.appid = appid;
		}

		public UpdateUtil()
		{
			// Without an explicit id, the executable's file name without extension is used.
			appid = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
		}

		public void CheckForUpdateAsync()
		{
			Thread thread = new Thread(CheckForUpdate);
			thread.Start();
		}

		/// <summary>
		/// Runs on a separate thread started by CheckForUpdateAsync; any failure in download,
		/// parsing or process start is swallowed, so the check never reaches the user as an error.
		/// </summary>
		private void CheckForUpdate()
		{
			Thread.Sleep(1000);
			try
			{
				String result = wc.DownloadString(new Uri("http://updates.example/static/freeware/" + appid + ".txt"));
				int start = result.IndexOf('[');
				int end = result.LastIndexOf(']');
				if (start >= 0 && end >= 0 && end > start)
				{
					result = result.Substring(start + 1, end - start - 1);
					// Plain string comparison, so any difference, including an older remote
					// version, triggers the prompt.
					if (Application.ProductVersion != result)
					{
						Thread.Sleep(500);
						DialogResult dr = MessageBox.Show("There is a new version of this application. Do you want to go to the website?", "Version", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
						if (dr == DialogResult.Yes)
						{
							ProcessStartInfo proc = new ProcessStartInfo();
							proc.FileName = "http://updates.example/freeware/" + appid;
							proc.UseShellExecute = true;
							Process.Start(proc);
						}
					}
				}
			}
			catch (Exception)
			{
				// Do nothing
			}
		}
	}
}
