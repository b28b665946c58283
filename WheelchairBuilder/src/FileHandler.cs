using System;
using MiriRio;

namespace WheelchairBuilder
{
	/// <summary>
	/// The files the program works with: the configuration file loaded (ICS3 .icscfg or ICS4
	/// .ics4cfg, at most one of the two is set), the summary index of the config library (see
	/// InitializationForm), the files the matching search found for the connected chair, and the
	/// rescue firmware images, which ship in the program's Firmware\Rescue folder.
	/// </summary>
	[ClassName("FileHandler")]
	public class FileHandler
	{
		private const string ConfigurationSummaryFileName = "ConfigurationSummary.xml";
		private const string RescueSubFolder = "Rescue";

		private ConfigurationSummaryFile _configurationSummaryFile;

		public ConfigurationFileIcs3 ConfigurationFileIcs3 { get; set; }
		public ConfigurationFileIcs4 ConfigurationFileIcs4 { get; set; }

		/// <summary>
		/// The config file that fits the connected chair, and a more recent version of it.
		/// </summary>
		public ConfigurationFileSummary MatchingConfigurationFile { get; set; }
		public ConfigurationFileSummary MoreRecentConfigurationFile { get; set; }

		public string ConfigurationSummaryFilePath
		{
			get { return EnvironmentHandler.ConfigFilesDirectory.DirCombine(ConfigurationSummaryFileName); }
		}

		/// <summary>
		/// Loaded on first use; a missing or unreadable file starts an empty summary.
		/// </summary>
		public ConfigurationSummaryFile ConfigurationSummaryFile
		{
			get
			{
				if (_configurationSummaryFile == null)
				{
					_configurationSummaryFile = new ConfigurationSummaryFile();
					try
					{
						_configurationSummaryFile.Load(ConfigurationSummaryFilePath);
					}
					catch (Exception ex)
					{
						LogHandler.Log("Could not read {0}: {1}", ConfigurationSummaryFilePath, ex.Message);
					}
				}
				return _configurationSummaryFile;
			}
		}

		#region Rescue files

		/// <summary>
		/// ICS3 master rescue, first stage: main and ARM images.
		/// </summary>
		public string RescueMainCitrusSystemRescueIcs3Path { get { return RescuePath("Rescue_CitrusSystem_Ics3.hex"); } }
		public string RescueMainCitrusSystemArmRescueIcs3Path { get { return RescuePath("Rescue_CitrusSystem_Ics3_Arm.hex"); } }
		/// <summary>
		/// ICS3 master rescue, second stage: main and ARM images.
		/// </summary>
		public string RescueMainSpeedieIcs3Path { get { return RescuePath("Rescue_Speedie_Ics3.hex"); } }
		public string RescueMainSpeedieIcs3ArmPath { get { return RescuePath("Rescue_Speedie_Ics3_Arm.hex"); } }
		/// <summary>
		/// ICS4 master rescue: main firmware and seat plug-in.
		/// </summary>
		public string RescueMainCitrusSystemRescueIcs4Path { get { return RescuePath("Rescue_CitrusSystem_Ics4.hex"); } }
		public string RescueS200CitrusSystemRescueIcs4Path { get { return RescuePath("Rescue_S200_CitrusSystem_Ics4.hex"); } }

		/// <summary>
		/// The ICS3 rescue images the start-up check requires: those of the first stage.
		/// </summary>
		public string RescueMainIcs3Path { get { return RescueMainCitrusSystemRescueIcs3Path; } }
		public string RescueMainIcs3ArmPath { get { return RescueMainCitrusSystemArmRescueIcs3Path; } }
		public string RescueMainIcs4Path { get { return RescueMainCitrusSystemRescueIcs4Path; } }
		public string RescueSeatPluginIcs4Path { get { return RescueS200CitrusSystemRescueIcs4Path; } }

		private static string RescuePath(string fileName)
		{
			return EnvironmentHandler.FirmwareDirectory.DirCombine(RescueSubFolder).DirCombine(fileName);
		}

		#endregion
	}
}
