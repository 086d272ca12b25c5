using System;
using System.Configuration;
using System.DirectoryServices;

namespace JALNOFEN
{
	public static class AdUtil
	{
		/// <summary>
		/// The root entry of the directory to list, from the appSettings value "DirectoryRoot".
		/// </summary>
		public static DirectoryEntry GetRootDirectoryEntry()
		{
			return new DirectoryEntry(ConfigurationManager.AppSettings["DirectoryRoot"]);
		}
	}
}
