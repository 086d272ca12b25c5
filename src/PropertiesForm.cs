/*
 * Opens each given directory path and adds one list row per property value, so a property with
 * several values gives several rows under the same name.
 */
using System;
using System.DirectoryServices;
using System.Windows.Forms;

namespace JALNOFEN
{
	/// <summary>
	/// Lists every LDAP property of the given entries, one row per value.
	/// </summary>
	public class PropertiesForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components = null;
		private ListView listView1;
		private ColumnHeader colProperty;
		private ColumnHeader colValue;

		public PropertiesForm(string[] paths)
		{
			InitializeComponent();
			// An empty array leaves the list empty and keeps the designer's title of Properties.
			foreach (string path in paths)
			{
				DirectoryEntry directoryEntry = new DirectoryEntry(path);
				// This is set on every pass, so with several paths the title ends up showing the
				// last entry.
				this.Text = directoryEntry.Path;
				foreach (string propertyName in directoryEntry.Properties.PropertyNames)
					foreach (object value in directoryEntry.Properties[propertyName])
						listView1.Items.Add(new ListViewItem(new string[] { propertyName, value.ToString() }));
			}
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

		private void InitializeComponent()
		{
			this.listView1 = new System.Windows.Forms.ListView();
			this.colProperty = new System.Windows.Forms.ColumnHeader();
			this.colValue = new System.Windows.Forms.ColumnHeader();
			this.SuspendLayout();
			// 
			// listView1
			// 
			this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.colProperty,
			this.colValue});
			this.listView1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listView1.FullRowSelect = true;
			this.listView1.Location = new System.Drawing.Point(0, 0);
			this.listView1.Name = "listView1";
			this.listView1.Size = new System.Drawing.Size(584, 362);
			this.listView1.TabIndex = 0;
			this.listView1.UseCompatibleStateImageBehavior = false;
			this.listView1.View = System.Windows.Forms.View.Details;
			// 
			// colProperty
			// 
			this.colProperty.Text = "Property";
			this.colProperty.Width = 150;
			// 
			// colValue
			// 
			this.colValue.Text = "Value";
			this.colValue.Width = 400;
			// 
			// PropertiesForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(584, 362);
			this.Controls.Add(this.listView1);
			this.Name = "PropertiesForm";
			this.Text = "Properties";
			this.ResumeLayout(false);

		}

		#endregion
	}
}
