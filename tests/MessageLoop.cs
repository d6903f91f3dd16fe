using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace SolmeRix.Tests
{
	/// <summary>
	/// Lets a test drive code that relies on a Windows Forms message loop (Forms timers,
	/// BackgroundWorker progress, Control.Invoke) on the test's own thread.
	/// </summary>
	internal static class MessageLoop
	{
		/// <summary>
		/// Installs a Windows Forms synchronization context on the calling thread.
		/// </summary>
		public static void Install()
		{
			if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
				SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
		}

		/// <summary>
		/// Runs the body with a Windows Forms synchronization context on the calling thread and
		/// puts the previous context back afterwards, so that xunit's own continuations after the
		/// test are not posted to a loop that nobody pumps any more.
		/// </summary>
		public static void Run(Action body)
		{
			SynchronizationContext previous = SynchronizationContext.Current;
			Install();
			try
			{
				body();
			}
			finally
			{
				SynchronizationContext.SetSynchronizationContext(previous);
			}
		}

		/// <summary>
		/// Pumps messages until the condition holds or the time runs out; returns the condition.
		/// </summary>
		public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (!condition())
			{
				if (sw.ElapsedMilliseconds > timeoutMs)
					return false;
				Application.DoEvents();
				Thread.Sleep(10);
			}
			return true;
		}
	}
}
