using System;
using System.Diagnostics;
using System.Threading;

namespace MiriRio
{
	[ClassName("ProcessHandler")]
	public class ProcessHandler
	{
		public Process Process { get; private set; }
		private string _name = "Process";
		private Action<int> _exitAction;
		private Timer _timer;
		private bool _timedOut;

		/// <summary>
		/// Failure to start is reported through exitAction with ProcessCouldNotBeStarted instead of an
		/// exception; a timeout of 0 or less means no timer.
		/// </summary>
		public ProcessHandler(string workingDirectory, string fileName, string arguments, Action startedEvent, Action<int> exitAction, long timeout = 0)
		{
			_exitAction = exitAction;

			//make sure file exists
			if (!fileName.FileExists())
			{
				LogHandler.Log("Process could not be started");
				// With no process created, the event handlers and timer are never set up.
				_exitAction.Execute((int)ExitCodes.ProcessCouldNotBeStarted);
				return;
			}

			//cache the name for future use
			_name = fileName.FileGetName(true);

			//create process
			Process = new Process
			{
				StartInfo =
				{
					WorkingDirectory = workingDirectory,
					FileName = fileName,
					Arguments = arguments ?? string.Empty,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					UseShellExecute = false
				},
				EnableRaisingEvents = true
			};
			Process.ErrorDataReceived += ProcessErrorDataReceived;
			Process.OutputDataReceived += ProcessOutputDataReceived;
			Process.Exited += ProcessExited;
			try
			{
				Process.Start();
				// Async reads must begin after Start, and they are needed because redirected
				// output that is left unread can stall the child process.
				Process.BeginOutputReadLine();
				Process.BeginErrorReadLine();
			}
			catch (Exception)
			{
				LogHandler.Log(string.Format("'{0}' could not be started", _name));
				//this is a failure of the named process
				_exitAction.Execute((int)ExitCodes.ProcessCouldNotBeStarted);
				return;
			}
			startedEvent.Execute();

			//alert an event after a defined amount of time
			if (timeout > 0)
			{
				// One-shot timer: a period of -1 disables repeating.
				_timer = new Timer(ProcessTimedOut, null, timeout, -1);
			}
		}

		private void ProcessOutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			//log the std out and err for debugging
			if (e.Data.IsNotNullOrEmpty())
			{
				LogHandler.Log(string.Format("'{0}' sent: {1}", _name, e.Data));
			}
		}

		private void ProcessErrorDataReceived(object sender, DataReceivedEventArgs e)
		{
			//log the std out and err for debugging
			if (e.Data.IsNotNullOrEmpty())
			{
				LogHandler.Log(string.Format("'{0}' threw error {1}", _name, e.Data));
			}
		}

		private void ProcessExited(object sender, EventArgs e)
		{
			//if process timed we already sent the result
			if (_timedOut)
			{
				return;
			}

			//stop the timer so it doesn't go off after the process is gone
			if (_timer != null)
			{
				_timer.Change(-1, -1);
				_timer.Dispose();
				_timer = null;
			}

			//wait for the process to complete
			Process.ErrorDataReceived -= ProcessErrorDataReceived;
			Process.OutputDataReceived -= ProcessOutputDataReceived;
			Process.Exited -= ProcessExited;
			Process.WaitForExit();
			int exitCode = Process.ExitCode;
			Process.Dispose();
			Process = null;
			LogHandler.Log(string.Format("'{0}' returned exit code {1}", _name, (ExitCodes)exitCode));
			_exitAction.Execute(exitCode);
		}

		private void ProcessTimedOut(object state)
		{
			//if process already exited this method should not get called, but we need to check just in case
			if (Process == null || Process.HasExited)
			{
				return;
			}
			//remember timeout occurred so process exited does not indicate a failure
			_timedOut = true;

			//stop the timer so it doesn't go off after the process is gone
			if (_timer != null)
			{
				_timer.Change(-1, -1);
				_timer.Dispose();
				_timer = null;
			}

			if (Process != null)
			{
				Process.ErrorDataReceived -= ProcessErrorDataReceived;
				Process.OutputDataReceived -= ProcessOutputDataReceived;
				Process.Exited -= ProcessExited;
				try
				{
					// Kill can throw if the process exits between the HasExited check and this
					// call.
					Process.Kill();
				}
				catch (Exception)
				{
					//process may have exit while timer was handling timeout
				}
				Process.Dispose();
				Process = null;
			}
			LogHandler.Log(string.Format("'{0}' killed due to timeout", _name));
			_exitAction.Execute((int)ExitCodes.Timeout);
		}

		/// <summary>
		/// Names are matched as substrings of the lower-cased process name, so they should be
		/// passed in lower case.
		/// </summary>
		public static void CloseProcess(params string[] names)
		{
			Process[] processes = Process.GetProcesses();
			foreach (Process process in processes)
			{
				foreach (string name in names)
				{
					if (process.ProcessName.ToLower().Contains(name))
					{
						process.Kill();
						Thread.Sleep(250);
					}
				}
			}
		}
	}
}
