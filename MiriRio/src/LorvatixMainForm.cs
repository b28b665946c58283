/*
 * Abstract base for an application main window. Loading checks the run drive and the license, then
 * surrounds the derived DefineUi with menu buttons; showing initializes the serial, dongle and
 * FTDI R-net handlers before the derived Initialize, and closing undoes those subscriptions,
 * closes the handlers and the log form and stops logging. ConnectToPortAndExecuteAction stores
 * three callbacks in fields that RnetHandler_ConnectionEventAction later consumes, clearing all
 * three on each outcome so one request fires at most one callback. Helpers also verify a
 * connection through dialogs and read a serial number from two scanned stickers.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using static MiriRio.EnvironmentHandler;

#endregion

namespace MiriRio
{
	[ClassName("LorvatixMainForm")]
	public abstract class LorvatixMainForm : AbstractMainForm
	{
		#region Private fields

		private LorvatixLogForm _logForm;

		/// <summary>
		/// Pending callbacks of the current connection request; each is nulled before it runs.
		/// </summary>
		private Action<string> _actionIfNoConnectionDefined;
		private Action<string> _actionOnNoConnection;
		private Action _actionOnConnection;

		#endregion

		#region Private fields

		private List<KeyValuePair<string, Cultures>> _languages;
		private Bitmap _application;
		private Icon _icon;

		#endregion

		#region Constructors

		protected LorvatixMainForm(Bitmap application, Icon icon, List<KeyValuePair<string, Cultures>> languages = null) : this(new Size(1024, 768), application, icon, languages)
		{
        }

		protected LorvatixMainForm(Size size, Bitmap application, Icon icon, List<KeyValuePair<string, Cultures>> languages = null) :
			base(size, application, icon)
		{
			_application = application;
			_icon = icon;
			_languages = languages;

			Thread.CurrentThread.Name = "Primary";
		}

		#endregion

		#region Protected methods

		protected sealed override void Form_Load()
		{
			base.Form_Load();

			// Each early exit shows a blocking dialog and closes before the log and language
			// events are subscribed.
			if (!char.IsLetter(EnvironmentHandler.ApplicationDrive))
			{
				new LorvatixDialogResultForm(null, true, new List<string>
				{
					string.Format("The application can not run from {0}", EnvironmentHandler.RootDirectory),
					"It needs to run from a mapped drive."
				}, TranslationKeys.General_Ok) { StartPosition = FormStartPosition.CenterScreen }.ShowDialog();

				InvokeClose();

				return;
			}

			if (!EnvironmentHandler.RunningFromSupportedDrive && !EnvironmentHandler.AppDataDirectory.DirExists())
			{
				new LorvatixDialogResultForm(null, true, string.Format("The application can not run from {0}", EnvironmentHandler.RootDirectory), TranslationKeys.General_Ok) { StartPosition = FormStartPosition.CenterScreen }.ShowDialog();

				InvokeClose();

				return;
			}

			// Paired with the unsubscribes in Form_Closing.
			LogHandler.LogEvent += LogHandler_LogEvent;

			EnvironmentHandler.LanguageChangedEvent += TranslateUi;

			try
			{
				// Fonts are sized to the body panel before DefineUi builds controls that may use
				// them.
				SetFonts(PanelBody.Size);

				if (!LicenseHandler.ValidLicense(true))
				{
					LogHandler.Log("No license");

					var form = new LorvatixDialogResultForm(null, true, TranslationKeys.Messages_NoLicense_1.Translate(EnvironmentHandler.ApplicationName), TranslationKeys.General_Ok) { StartPosition = FormStartPosition.CenterScreen };

					form.ShowDialog();

					InvokeClose();

					return;
				}

				LogHandler.Log("Defining UI");

				// Menu buttons are added in this order, the Manual one only when the documents
				// directory exists.
				if (EnvironmentHandler.DocumentsDirectory.DirExists())
				{
					AddMenuButton("Manual", Bitmaps.Manual, TranslationKeys.ToolTips_OpenManual, PictureBoxManual_Click);
				}

				DefineUi();

				if (_languages != null && _languages.Count > 0)
				{
					AddMenuButton("ChangeLanguage", Bitmaps.Language, TranslationKeys.ToolTips_ChangeLanguage, () => PictureBoxLanguage_Click(_languages));
				}

				AddMenuButton("Email", Bitmaps.Email, TranslationKeys.ToolTips_SendLogFiles, PictureBoxEmail_Click);

				if (EnvironmentHandler.RunningOnDevelopmentPc || EnvironmentHandler.RunningOnCoDevelopmentPc)
				{
					AddMenuButton("ShowLogForm", Bitmaps.Info, TranslationKeys.ToolTips_ShowDebugnfo, PictureBoxInfo_Click);
				}

				LogHandler.Log("UI defined");
			}
			catch (Exception e)
			{
				// Any exception while building the UI is logged, shown and ends the application.
				LogHandler.Log(e.Message);

				ShowMessage(string.Format("Defining UI: {0}", e.Message));

				InvokeClose();
			}
		}

		protected sealed override void Form_Shown()
		{
			base.Form_Shown();

			try
			{
				LogHandler.Log("Initializing");

				ConnectionHandler.Initialize();

				// All three handlers report to the same two callbacks, so one handler method
				// serves whichever link connects.
				ConnectionHandler.RnetSerialHandler.Initialize(1, 1, 2000);
				ConnectionHandler.RnetSerialHandler.ConnectionEvent += RnetHandler_ConnectionEventAction;
				ConnectionHandler.RnetSerialHandler.ProgramProgressEvent += RnetHandler_ProgramProgressEventAction;

				ConnectionHandler.RnetDongleHandler.Initialize(1, 2, 5000);
				ConnectionHandler.RnetDongleHandler.ConnectionEvent += RnetHandler_ConnectionEventAction;
				ConnectionHandler.RnetDongleHandler.ProgramProgressEvent += RnetHandler_ProgramProgressEventAction;

				ConnectionHandler.RnetFtdiHandler.Initialize(2, 1, 2000, 250);
				ConnectionHandler.RnetFtdiHandler.ConnectionEvent += RnetHandler_ConnectionEventAction;
				ConnectionHandler.RnetFtdiHandler.ProgramProgressEvent += RnetHandler_ProgramProgressEventAction;

				// The derived Initialize runs after the handlers are set up and subscribed.
				Initialize();

				LogHandler.Log("Initialized");
			}
			catch (Exception exception)
			{
				LogHandler.Log(exception.Message);

				ShowMessage(string.Format("Initializing: {0}", exception.Message));

				InvokeClose();
			}
		}

		protected sealed override void Form_ResizeEnd()
		{
			// The action passed with the please-wait dialog resizes and then closes and disposes
			// that dialog.
			var form = new LorvatixDialogResultForm(this, false, TranslationKeys.Progress_PleaseWait.Translate(), TranslationKeys.Empty, TranslationKeys.Empty);

			ExecuteActionWhenFormIsShown(form, () =>
			{
				ResizeForm();

				InvokeCloseAndDispose(form);
			});
		}

		protected sealed override void Form_Closing()
		{
			GeneralMethods.AllowSleep();

			ConnectionHandler.RnetSerialHandler.Close(false, true);
			ConnectionHandler.RnetSerialHandler.ConnectionEvent -= RnetHandler_ConnectionEventAction;
			ConnectionHandler.RnetSerialHandler.ProgramProgressEvent -= RnetHandler_ProgramProgressEventAction;

			ConnectionHandler.RnetDongleHandler.Close(false, true);
			ConnectionHandler.RnetDongleHandler.ConnectionEvent -= RnetHandler_ConnectionEventAction;
			ConnectionHandler.RnetDongleHandler.ProgramProgressEvent -= RnetHandler_ProgramProgressEventAction;

			// The FTDI handler's Close takes one more argument than the other two.
			ConnectionHandler.RnetFtdiHandler.Close(false, false, true);
			ConnectionHandler.RnetFtdiHandler.ConnectionEvent -= RnetHandler_ConnectionEventAction;
			ConnectionHandler.RnetFtdiHandler.ProgramProgressEvent -= RnetHandler_ProgramProgressEventAction;

			FtdiHandler.Close();

			DeInitialize();

			EnvironmentHandler.LanguageChangedEvent -= TranslateUi;

			LogHandler.LogEvent -= LogHandler_LogEvent;

			if (_logForm != null)
			{
				_logForm.Close();
				_logForm.Dispose();
			}

			// Logging stops after the log event is unsubscribed and the log form is closed.
			LogHandler.StopLogging();

			base.Form_Closing();
		}

		protected abstract void SetFonts(Size size);

		protected abstract void DefineUi();

		protected abstract void UpdateUi();

		protected abstract void TranslateUi();

		protected abstract void Initialize();

		protected abstract void DeInitialize();

		protected void PictureBoxLanguage_Click(List<KeyValuePair<string, Cultures>> languages)
		{
			if (InvokeShowDialog(new LorvatixLanguageForm(this, languages)) == DialogResult.OK)
			{
				TriggerLanguageChangedEvent();
			}
		}

		protected virtual void PictureBoxManual_Click()
		{
			InvokeShowDialog(new ManualForm(this, null));
		}

		#endregion

		#region Private methods

		private void PictureBoxEmail_Click()
		{
			EmailHandler.SendLogFiles("");
		}

		private void PictureBoxInfo_Click()
		{
			// A visible log form is only repositioned; one that is no longer visible is closed and
			// replaced.
			if (_logForm != null && _logForm.IsVisible)
			{
				_logForm.RestoreLocationAndSize();

				return;
			}

			if (_logForm != null)
			{
				_logForm.Close();
			}

			Bitmap application = null;

			if (_application != null)
			{
				// Each new log form receives its own copy of the application bitmap.
				application = new Bitmap(_application);
			}

			_logForm = new LorvatixLogForm(this, application, _icon);

			InvokeShow(_logForm);
		}

		private void LogHandler_LogEvent(string text)
		{
			// Lines arriving while no log form is visible are dropped, not buffered.
			if (_logForm == null || !_logForm.IsVisible)
			{
				return;
			}

			InvokeUpdateTextBox(_logForm.TextBox, text, false, true);
		}

		private void RnetHandler_ConnectionEventAction(bool connected, bool error)
		{
			// The callback is copied and its field nulled before it runs, so a callback that
			// starts a new request through ConnectToPortAndExecuteAction keeps the fields it sets.
			if (connected && !error)
			{
				LogHandler.Log("Connected to {0}", ConnectionHandler.ConnectionName);

				_actionIfNoConnectionDefined = null;
				_actionOnNoConnection = null;

				if (_actionOnConnection != null)
				{
					var action = _actionOnConnection;
					_actionOnConnection = null;
					action.Execute();
				}
			}
			else
			{
				// error true means the port could not be opened; false means the wheelchair did
				// not answer, and the callback gets the matching translated text.
				LogHandler.Log(error ? string.Format("Could not connect to {0}", ConnectionHandler.ConnectionName) : "Wheelchair did not respond");

				_actionIfNoConnectionDefined = null;
				_actionOnConnection = null;

				if (_actionOnNoConnection != null)
				{
					var action = _actionOnNoConnection;
					_actionOnNoConnection = null;
					action.Execute(error ? TranslationKeys.Messages_CouldNotConnectToPort_1.Translate(ConnectionHandler.ConnectionName) : TranslationKeys.Messages_WheelchairDidNotRespond.Translate());
				}
			}
		}

		private void RnetHandler_ProgramProgressEventAction(int progress, int total)
		{
			UpdateProgressForm(progress, total);
		}

		private void ResizeForm()
		{
			// Called off the UI thread, the method re-enters itself through Invoke, so the 100 ms
			// pause runs once on each thread.
			Thread.Sleep(100);

			if(InvokeRequired)
			{
				Invoke(new Delegates.Empty(ResizeForm));
				return;
            }

			// Painting is suspended around the font and UI update so the panel redraws once.
			InvokeSuspendPaint(PanelBody);
			SetFonts(PanelBody.Size);
			UpdateUi();
			InvokeResumePaint(PanelBody);
		}

		protected virtual void UpdateProgressForm(int progress, int total)
		{
        }

		/// <summary>
		/// Returns true at once when connected; otherwise shows the connectivity dialog, checks
		/// again and, on success, shows a please-wait dialog for 3000 ms before returning true.
		/// </summary>
		protected bool VerifyConnection(bool ics3, bool ics4)
		{
			if (VerifyConnectionAccordingToConfigFile(ics3, ics4))
			{
				return true;
			}

			InvokeShowDialog(new LorvatixConnectivityForm(this, true, true, true, ""));

			if (!VerifyConnectionAccordingToConfigFile(ics3, ics4))
			{
				LogHandler.Log("No connection defined");

				ShowMessage(TranslationKeys.Messages_NoConnectionDefined.Translate(), null);

				return false;
			}

			InvokeRefresh();

			var form = new LorvatixDialogResultForm(this, false, TranslationKeys.Progress_PleaseWait.Translate(), TranslationKeys.Empty, TranslationKeys.Empty);

			InvokeShow(form);

			InvokeRefresh(form);

			GeneralMethods.Wait(3000u, true, true);

			InvokeCloseAndDispose(form);

			return true;
		}

		private bool VerifyConnectionAccordingToConfigFile(bool ics3, bool ics4)
		{
			// ICS3 alone accepts an ICS3 or dongle link, ICS4 alone needs ICS4, and both flags
			// true or both false fall back to any connection.
			if (ics3 && !ics4)
			{
				return ConnectionHandler.ConnectedToIcs3 || ConnectionHandler.ConnectedToRnetDongle;
			}

			if (!ics3 && ics4)
			{
				return ConnectionHandler.ConnectedToIcs4;
			}

			return ConnectionHandler.Connected;
		}

		protected void ConnectToPortAndExecuteAction(Action<string> actionIfNoConnection, Action actionOnConnection, bool verifyConnection = true)
		{
			// This overload uses one callback both when no connection is defined and when
			// connecting fails.
			ConnectToPortAndExecuteAction(actionIfNoConnection, actionIfNoConnection, actionOnConnection, verifyConnection);
		}

		protected void ConnectToPortAndExecuteAction(Action<string> actionIfNoConnectionDefined, Action<string> actionOnNoConnection, Action actionOnConnection, bool verifyConnection = true)
		{
			_actionIfNoConnectionDefined = actionIfNoConnectionDefined;
			_actionOnNoConnection = actionOnNoConnection;
			_actionOnConnection = actionOnConnection;

			// With no connection defined, the first callback runs synchronously with a translated
			// message; otherwise the stored callbacks wait for RnetHandler_ConnectionEventAction.
			if (!ConnectionHandler.Connected)
			{
				LogHandler.Log("No connection defined");

				_actionOnConnection = null;
				_actionOnNoConnection = null;

				if (_actionIfNoConnectionDefined != null)
				{
					var action = _actionIfNoConnectionDefined;
					_actionIfNoConnectionDefined = null;
					action.Invoke(TranslationKeys.Messages_NoConnectionDefined.Translate());
				}
			}
			else
			{
				ConnectionHandler.RnetCommunicationHandler.OpenPort(EnvironmentHandler.PortSettings.SerialPortName, verifyConnection);
			}
		}

		/// <summary>
		/// Repeats both scans until they give the same nonzero serial; cancelling either dialog
		/// returns false and leaves serial unchanged.
		/// </summary>
		protected bool ScanSerialStickers(ref UInt32 serial, UInt32 pcb, UInt32 assembly)
		{
			UInt32 serial1 = 0;
			UInt32 serial2 = 0;

			while (serial1 == 0 || serial2 == 0 || serial1 != serial2)
			{
				var serial1_valid = false;
				var serial2_valid = false;

				while (!serial1_valid)
				{
					var input = new DialogResults.Generic<string>("");

					var result = InvokeShowDialog(new LorvatixTextInputForm(this, new List<TranslationKeys> { TranslationKeys.Requests_ScanThePcbSerialNumber }, input, true));

					if (result == DialogResult.OK)
					{
						// The serial is the digits that follow the expected PCB or assembly prefix
						// plus one non-digit. For example, with pcb 123, the input "123-4567"
						// gives 4567. A digit run that is too long for UInt32 is treated as invalid.
						var match = System.Text.RegularExpressions.Regex.Match(input.Value, pcb + @"[^0-9](?<serial>[0-9]+)");

						if (match.Success)
						{
							// A failed parse leaves 0, so zero and unparsable input both count as
							// invalid. The pattern is unanchored, so the prefix may appear
							// anywhere in the scan.
							UInt32.TryParse(match.Groups["serial"].Value, out serial1);
							serial1_valid = serial1 != 0;
						}

						if (!serial1_valid)
						{
							ShowMessage("Invalid, try again.");
						}
					}
					else
					{
						return false;
					}
				}

				while (!serial2_valid)
				{
					var input = new DialogResults.Generic<string>("");

					var result = InvokeShowDialog(new LorvatixTextInputForm(this, new List<TranslationKeys> { TranslationKeys.Requests_ScanTheAssemblySerialNumber }, input, true));

					if (result == DialogResult.OK)
					{
						var match = System.Text.RegularExpressions.Regex.Match(input.Value, assembly + @"[^0-9](?<serial>[0-9]+)");

						if (match.Success)
						{
							UInt32.TryParse(match.Groups["serial"].Value, out serial2);
							serial2_valid = serial2 != 0;
						}

						if (!serial2_valid)
						{
							ShowMessage("Invalid, try again.");
						}
					}
					else
					{
						return false;
					}
				}

				// Example: "123-4567" and "456-4568" with prefixes 123 and 456 give 4567 and 4568,
				// so the message shows and both scans restart.
				if (serial1 != serial2)
				{
					ShowMessage("The serial numbers do not match, try again.");
				}
			}

			serial = serial1;

			return true;
		}

		#endregion
	}
}
