/*
 * Main reads the command-line arguments into port settings, a file path or a serial number, stores
 * them in static properties, then starts MainForm with visual styles on. A file name in the
 * .icsdef form also supplies a serial number, which is reset to 0 if it fails validation.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using MiriRio;

namespace WheelchairBuilder
{
	[ClassName("Program")]
	internal class Program
	{
		public static PublicSettings PublicSettings = new PublicSettings(false);
		public static PrivateSettings PrivateSettings = new PrivateSettings(false);

		public static int UserLevel { get; set; }

		public static string ProvidedFile { get; set; }
		public static long ProvidedSerialNumber { get; set; }

		public static bool DefFileProvided { get; set; }

		private static FileHandler _fileHandler;
		/// <summary>
		/// Created on first access and reused after that.
		/// </summary>
		public static FileHandler FileHandler { get { return _fileHandler ?? (_fileHandler = new FileHandler()); } }

		[STAThread]
		private static void Main(string[] args)
		{
			if (args.Length > 0)
			{
				ConnectionType connectionType;
				// Three or more arguments whose first parses, ignoring case, as a ConnectionType
				// set and save the port type and name; the arguments from the third on form the
				// file path.
				if (args.Length >= 3 && Enum.TryParse(args[0], true, out connectionType))
				{
					EnvironmentHandler.PortSettings.Type = connectionType;
					EnvironmentHandler.PortSettings.SerialPortName = args[1];
					EnvironmentHandler.PortSettings.Save();
					ProvidedFile = args.GetRange(2, args.Length - 2).ToArrayString();
					Console.WriteLine("Argument 1: {0}", EnvironmentHandler.PortSettings.Type);
					Console.WriteLine("Argument 2: {0}", EnvironmentHandler.PortSettings.SerialPortName);
					Console.WriteLine("Argument 3: {0}", ProvidedFile);
				}
				else
				{
					long argument;
					// A single argument that parses as a long and passes the serial check becomes
					// the serial number; any other input is taken as a file path.
					if (args.Length == 1 && long.TryParse(args[0], out argument) && EnvironmentHandler.GlobalSettings.IsValidSerialNumber(argument))
					{
						ProvidedSerialNumber = argument;
						Console.WriteLine("Argument: {0}", ProvidedSerialNumber);
					}
					else
					{
						ProvidedFile = args.ToArrayString();
						Console.WriteLine("Argument: {0}", ProvidedFile);
					}
				}

				if (ProvidedFile.IsNotNullOrEmpty())
				{
					LogHandler.Log("Provided file: {0}", ProvidedFile);
					// The lowercased name must be digits, a non-digit separator, digits, then
					// .icsdef; for 1234_5.icsdef the serial group is 1234.
					Match match = Regex.Match(ProvidedFile.FileGetName(true).ToLower(), string.Format(@"^(?<serial>[0-9]+)(?<split>[^0-9]+)(?<order>[0-9]+){0}", ".icsdef".ToLower()));
					if (match.Success)
					{
						ProvidedSerialNumber = match.Groups["serial"].ToString().ToLong(0);
						string errorMessage;
						if (!EnvironmentHandler.GlobalSettings.IsValidSerialNumber(ProvidedSerialNumber, out errorMessage))
						{
							LogHandler.Log("Invalid serial number provided: {0} {1}", ProvidedSerialNumber, errorMessage);
							ProvidedSerialNumber = 0;
						}
					}
					else
					{
						LogHandler.Log("No valid serial number provided");
					}
				}
			}
			// 4 when starting in advanced mode, otherwise 5.
			UserLevel = PrivateSettings.StartInAdvancedMode ? 4 : 5;

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new MainForm());
		}
	}
}
