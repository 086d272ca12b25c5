/*
 * Enables visual styles, starts an update check without awaiting it, then runs the directory
 * window.
 */
using System;
using System.Windows.Forms;

namespace Office365AdUtil
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			new UpdateUtil().CheckForUpdateAsync();
			Application.Run(new DirectoryForm());
		}
	}
}
