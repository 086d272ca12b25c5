using System;
using System.Collections;
using System.Windows.Forms;

namespace JALNOFEN
{
	/// <summary>
	/// Compares two ListViewItems by the text of sub-item SortColumn, ignoring case.
	/// </summary>
	public class ListViewColumnSorter : IComparer
	{
		public int SortColumn { get; set; }
		public SortOrder Order { get; set; }

		public int Compare(object x, object y)
		{
			ListViewItem itemX = (ListViewItem)x;
			ListViewItem itemY = (ListViewItem)y;
			int result = String.Compare(itemX.SubItems[SortColumn].Text, itemY.SubItems[SortColumn].Text, true);
			if (Order == SortOrder.Ascending)
				return result;
			if (Order == SortOrder.Descending)
				return -result;
			return 0;
		}
	}
}
