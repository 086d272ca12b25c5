using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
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
		static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();

		static Ui()
		{
			Thread uiThread = new Thread(() => { foreach (Action action in uiWork.GetConsumingEnumerable()) action(); });
			uiThread.IsBackground = true;
			uiThread.SetApartmentState(ApartmentState.STA);
			uiThread.Start();
		}

		/// <summary>
		/// Runs a test on the one thread that makes every form: Mono's WinForms posts the
		/// background search's results to the thread that made the first control.
		/// </summary>
		public static void Run(Action test)
		{
			Exception error = null;
			using (ManualResetEventSlim done = new ManualResetEventSlim())
			{
				uiWork.Add(() =>
				{
					try { test(); }
					catch (Exception e) { error = e; }
					done.Set();
				});
				done.Wait();
			}
			if (error != null)
				ExceptionDispatchInfo.Capture(error).Throw();
		}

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
		/// Runs the action and closes the message box that it shows; gives the box's caption, or
		/// null when none showed.
		/// </summary>
		public static string CloseMessageBox(Action action)
		{
			string caption = null;
			using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 })
			{
				timer.Tick += (sender, e) =>
				{
					foreach (Form open in Application.OpenForms)
						if (open.Modal)
						{
							caption = open.Text;
							open.Close();
							return;
						}
				};
				timer.Start();
				action();
			}
			return caption;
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
				Thread.Sleep(20);
			}
		}
	}
}
