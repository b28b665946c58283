/*
 * Holds the settings shared by every user: folders, update policies and a few switches.
 * SetDefaults sets folders under the program's root and firmware folders. Read deserializes the
 * file, keeps that raw copy in _read and sets each folder and file path on this instance relative
 * to the program's root. Stored hands back what gets saved: the raw copy with only the non-folder
 * values updated. The file therefore keeps its relative paths, while the program works with rooted
 * ones.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using MiriRio;

namespace WheelchairBuilder
{
	/// <summary>
	/// The program's settings shared by every user, read from Files/Settings.xml beside the program.
	/// </summary>
	[Serializable]
	[XmlRoot("Settings")]
	[ClassName("PublicSettings")]
	public class PublicSettings : PublicSettingsHandler<PublicSettings>
	{
		public string BackupFolder { get; set; }
		public string ChairsFolder { get; set; }
		public string FirmwareFolder { get; set; }
		public string ModelFolder { get; set; }
		public string UiFolder { get; set; }
		public string OrdersFolder { get; set; }
		public string ConfigurationFilesFolder { get; set; }
		public string PreviousWheelchairBuilderFolder { get; set; }
		public string PreviousWheelchairBuilderExe { get; set; }
		public bool AllowSerialNumberChange { get; set; }
		public bool VerifyAci { get; set; }
		public bool Ics3UpdateMasterSettingsConfiguration { get; set; }
		public UpdateOptions MasterUpdateOption { get; set; }
		public UpdateOptions NodeUpdateOption { get; set; }
		public List<string> BackupFinderFolders { get; set; }

		/// <summary>
		/// The settings as read, whose folders are relative to the program's folder.
		/// </summary>
		private PublicSettings _read;

		private PublicSettings()
		{ }

		public PublicSettings(bool dummy) : base(dummy)
		{ }

		protected override void SetDefaults()
		{
			BackupFolder = EnvironmentHandler.RootDirectory.DirCombine("Backup");
			ChairsFolder = EnvironmentHandler.RootDirectory.DirCombine("Chairs");
			FirmwareFolder = EnvironmentHandler.FirmwareDirectory;
			ModelFolder = EnvironmentHandler.FirmwareDirectory.DirCombine("Models");
			UiFolder = EnvironmentHandler.FirmwareDirectory.DirCombine("UserInterfaces");
			OrdersFolder = EnvironmentHandler.RootDirectory.DirCombine("Orders");
			// Unlike the other folders, this default is a fixed absolute path and does not depend
			// on the program's location.
			ConfigurationFilesFolder = "C:\\Tillv\\Prog\\PG controllers\\ConfigurationFiles\\4 Rnet_ICS";
			PreviousWheelchairBuilderFolder = string.Empty;
			PreviousWheelchairBuilderExe = string.Empty;
			AllowSerialNumberChange = false;
			VerifyAci = false;
			Ics3UpdateMasterSettingsConfiguration = false;
			MasterUpdateOption = UpdateOptions.UpdateToLatestWhenUpdatingIsRequired;
			NodeUpdateOption = UpdateOptions.UpdateToLatestWhenUpdatingIsRequired;
			BackupFinderFolders = new List<string>();
		}

		protected override void Read(string filePath)
		{
			// storage and _read are the same object. Rooted paths go onto this instance only, so
			// _read keeps the paths exactly as the file gave them.
			PublicSettings storage = _read = this.Deserialize(filePath);
			BackupFolder = Rooted(storage.BackupFolder);
			ChairsFolder = Rooted(storage.ChairsFolder);
			FirmwareFolder = Rooted(storage.FirmwareFolder);
			ModelFolder = Rooted(storage.ModelFolder);
			UiFolder = Rooted(storage.UiFolder);
			OrdersFolder = Rooted(storage.OrdersFolder);
			ConfigurationFilesFolder = Rooted(storage.ConfigurationFilesFolder);
			PreviousWheelchairBuilderFolder = Rooted(storage.PreviousWheelchairBuilderFolder);
			PreviousWheelchairBuilderExe = Rooted(storage.PreviousWheelchairBuilderExe);
			AllowSerialNumberChange = storage.AllowSerialNumberChange;
			VerifyAci = storage.VerifyAci;
			Ics3UpdateMasterSettingsConfiguration = storage.Ics3UpdateMasterSettingsConfiguration;
			MasterUpdateOption = storage.MasterUpdateOption;
			NodeUpdateOption = storage.NodeUpdateOption;
			// ConvertAll roots every folder in the list, each the same way as the single folders
			// above.
			BackupFinderFolders = storage.BackupFinderFolders.ConvertAll(Rooted);
		}

		/// <summary>
		/// The folders are saved as they were read, the other values as they are now.
		/// </summary>
		protected override PublicSettings Stored()
		{
			// _read is set only by Read. Without it, this instance is saved as it is, folders
			// included.
			if (_read == null)
				return this;

			// Only these five values are copied. Changes to the folder properties or
			// BackupFinderFolders made after Read are not saved.
			_read.AllowSerialNumberChange = AllowSerialNumberChange;
			_read.VerifyAci = VerifyAci;
			_read.Ics3UpdateMasterSettingsConfiguration = Ics3UpdateMasterSettingsConfiguration;
			_read.MasterUpdateOption = MasterUpdateOption;
			_read.NodeUpdateOption = NodeUpdateOption;
			return _read;
		}

		/// <summary>
		/// A folder or file given relative to the program's folder.
		/// </summary>
		private static string Rooted(string folder)
		{
			// Null or empty values stay as they are, so an unset PreviousWheelchairBuilderExe does
			// not turn into the root folder. "Backup", for example, becomes the root folder
			// combined with Backup.
			return folder.IsNullOrEmpty() ? folder : EnvironmentHandler.RootDirectory.DirCombine(folder);
		}
	}
}
