/*
 * Runs a derived form's initialization on a background thread while the progress dialog is shown,
 * and ends the dialog with OK on success or Cancel when the database check is refused,
 * initialization throws or the user closes it. Form_Shown starts the worker, which optionally
 * verifies the database connection and then calls the overridable Initialize. OnCloseClick and
 * Form_Closing share the _thread field and the _aborted flag with the worker, calling TryAbort on
 * the thread and keeping a late OK result from being set.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

#endregion

namespace MiriRio
{
	[ClassName("LorvatixInitializationProgressForm")]
	public class LorvatixInitializationProgressForm : LorvatixProgressForm
	{
		#region Private fields

		private Thread _thread;
        /// <summary>
        /// Set only by OnCloseClick and read after Initialize returns, so a close during a long
        /// Initialize does not end in OK.
        /// </summary>
        private bool _aborted;
		private bool _verifyDatabaseConnection;

		#endregion

		#region Constructors

		protected LorvatixInitializationProgressForm(Form parent, bool verifyDatabaseConnection) :
			base(parent, true, TranslationKeys.Progress_Initializing.Translate(), EnvironmentHandler.RunningOnDevelopmentPc, TranslationKeys.ToolTips_Close)
		{
            _verifyDatabaseConnection = verifyDatabaseConnection;
		}

		#endregion

		#region Protected methods

		protected override void Form_Shown()
		{
			base.Form_Shown();

			_thread = new Thread(
				() =>
				{
					// A ThreadAbortException from TryAbort is swallowed below, so an aborted run
					// ends without logging and without setting a result.
					try
					{
						// Short-circuit: the check runs only when requested, and false means the
						// user declined to retry.
						if (_verifyDatabaseConnection && !VerifyDatabaseConnection())
						{
							InvokeSetDialogResult(DialogResult.Cancel);
						}
						else
						{
							Initialize();

							if (!_aborted)
							{
								InvokeSetDialogResult(DialogResult.OK);
							}
						}
					}
					catch (ThreadAbortException)
					{
					}
					catch (Exception exception)
					{
						// ToString logs the exception with its stack trace; InitializeFailed then
						// lets derived forms report before the dialog cancels.
						LogHandler.Log(exception.ToString());

						InitializeFailed();

						InvokeSetDialogResult(DialogResult.Cancel);
					}
				}) { Name = "InitializationForm" };

			_thread.Start();
		}

		protected override void Form_Closing()
		{
			if (_thread != null)
			{
				// Both this and OnCloseClick null the field after TryAbort, so whichever runs
				// second skips the thread.
				_thread.TryAbort();
				_thread = null;
			}

			base.Form_Closing();
		}

		protected override void OnCloseClick()
		{
            _aborted = true;

			if (_thread != null)
			{
				_thread.TryAbort();
				_thread = null;
			}

			InvokeSetDialogResult(DialogResult.Cancel);
		}

		protected virtual void Initialize()
		{
		}

		protected virtual void InitializeFailed()
		{
			ShowMessage("Initialization failed!", null);
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Loops until a check succeeds or the user declines the retry prompt, logging every
		/// attempt; false is returned only after a decline.
		/// </summary>
		private bool VerifyDatabaseConnection()
		{
			var online = DatabaseHandler.VerifyConnection();

			LogHandler.Log("Database connection: {0}", online);

			while (!online)
			{
				if (!ShowConfirmation(new List<string> { "Connection to the database could not be made.", "Make sure you have an internet connection before proceeding, or cancel to close the application!" }))
				{
					break;
				}

				online = DatabaseHandler.VerifyConnection();

				LogHandler.Log("Database connection: {0}", online);
			}

			return online;
		}

		#endregion
	}
}
