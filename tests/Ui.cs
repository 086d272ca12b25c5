using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Forms and the temp variable are shared by the whole process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Office365AdUtil.Tests
{
	/// <summary>
	/// Reaches a form's private controls and raises their events as a user's click would.
	/// </summary>
	static class Ui
	{
		public static T Field<T>(object form, string name)
		{
			return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		public static void Raise(Control control, string method, EventArgs args)
		{
			MethodInfo onEvent = control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { args.GetType() }, null);
			onEvent.Invoke(control, new object[] { args });
		}

		public static void ClickLink(LinkLabel link)
		{
			Raise(link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0]));
		}

		/// <summary>
		/// Pumps messages, so the background search can report back, until the condition holds.
		/// </summary>
		public static void WaitFor(Func<bool> condition)
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			while (!condition())
			{
				Assert.True(stopwatch.Elapsed.TotalSeconds < 20, "timed out");
				Application.DoEvents();
				System.Threading.Thread.Sleep(20);
			}
		}
	}
}
