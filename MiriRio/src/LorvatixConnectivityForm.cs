#region Using

using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

#endregion

namespace MiriRio
{
	/// <summary>
	/// Lists the connections found when it opens: the ICS4 master, the serial ports and, where
	/// asked, the R-net dongle. Pressing one stores it in the port settings, saves them and ends the
	/// form with OK. The connection in use is shown green.
	/// </summary>
	[ClassName("LorvatixConnectivityForm")]
	public class LorvatixConnectivityForm : LorvatixTitlesSubForm
	{
		#region Constructors

		/// <param name="rnetDongle">Lists the R-net dongle too.</param>
		/// <param name="close">Shows the close button.</param>
		/// <param name="message">An extra line under the title; empty for none.</param>
		public LorvatixConnectivityForm(Form parent, bool centerParent, bool rnetDongle, bool close, string message = "")
			: base(parent, centerParent, Titles(message), close, TranslationKeys.ToolTips_Close, false, Fonts.MinimumWidth)
		{
			var settings = EnvironmentHandler.PortSettings;

			// What is connected now: the ports scanned again and the ICS4 master module opened where it is there.
			ConnectionHandler.ScanConnectedPorts(settings.ShowAllPorts);
			FtdiHandler.Ics4MasterModuleHandler.Open();

			if (ConnectionHandler.Ics4Connected)
			{
				var serialNumber = FtdiHandler.Ics4MasterModuleHandler.SerialNumber;

				Add(string.Format("ICS4 {0}", serialNumber), ConnectionType.Ics4, string.Empty, ConnectionHandler.ConnectedToIcs4);
			}

			foreach (var port in ConnectionHandler.ConnectedPorts.Where(p => p.Key != -1))
			{
				var name = ConnectionHandler.Com + port.Key;

				Add(port.Value, ConnectionType.Ics3, name, ConnectionHandler.ConnectedToIcs3 && settings.SerialPortName.Equals(name));
			}

			if (rnetDongle)
			{
				foreach (var port in ConnectionHandler.ConnectedPorts.Where(p => p.Key == -1))
				{
					Add(port.Value, ConnectionType.RnetDongle, port.Value, ConnectionHandler.ConnectedToRnetDongle);
				}
			}

			if (ButtonCount == 0)
			{
				AddButton(new TranslationObject(TranslationKeys.Messages_NoConnectionDefined), () => { }, false);
			}
		}

		#endregion

		#region Private methods

		private static List<string> Titles(string message)
		{
			var titles = new List<string> { TranslationKeys.Labels_Connections.Translate() };

			if (message.IsNotNullOrEmpty())
			{
				titles.Add(message);
			}

			return titles;
		}

		private void Add(string text, ConnectionType type, string name, bool inUse)
		{
			var button = AddButton(new TranslationObject(text), () =>
			{
				var settings = EnvironmentHandler.PortSettings;

				settings.Type = type;

				if (type == ConnectionType.Ics3)
				{
					settings.SerialPortName = name;
				}
				else if (type == ConnectionType.RnetDongle)
				{
					settings.RnetDongleName = name;
				}

				settings.Save();

				LogHandler.Log("Connection: {0}", ConnectionHandler.ConnectionName);

				CloseByUser(DialogResult.OK);
			});

			if (inUse)
			{
				button.BackColor = LorvatixColors.Green;
			}
		}

		#endregion
	}
}
