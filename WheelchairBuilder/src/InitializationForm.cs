/*
 * Runs at startup to register ICS3 configuration files in the configuration summary. It scans the
 * chairs folder, and the backup folder when RunningOnC is set. It loads each file whose path is
 * not yet listed and adds the readable ones to the summary. The summary is saved sorted by path
 * only when entries were added, and the counts of failed files are logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MiriRio;

namespace WheelchairBuilder
{
	[ClassName("InitializationForm")]
	public class InitializationForm : LorvatixInitializationProgressForm
	{
		/// <summary>
		/// Counts every processed file, including skipped and failed ones, to drive the per-file
		/// progress.
		/// </summary>
		private int _amountOfFilesRead;
		private int _amountOfFiles;
		private readonly List<string> _invalidFiles = new List<string>();
		private readonly List<string> _invalidWdFiles = new List<string>();
		/// <summary>
		/// Set when an entry is added, so an unchanged summary is not rewritten.
		/// </summary>
		private bool _summaryChanged;

		/// <summary>
		/// Constructor.
		/// </summary>
		public InitializationForm(Form parent)
			: base(parent, false) { }

		protected override void Initialize()
		{
			Loop = true;
			StartProgress(500);

			List<string> ics3Files = EnvironmentHandler.ScanDir(Program.PublicSettings.ChairsFolder, new[] { Filters.Ics3Cfg }, true);
			List<string> ics3BackupFiles = EnvironmentHandler.RunningOnC ? EnvironmentHandler.ScanDir(Program.PublicSettings.BackupFolder, new[] { Filters.Ics3Cfg }, true) : new List<string>();
			_amountOfFiles = ics3Files.Count + ics3BackupFiles.Count;

			// The looping progress only covers the directory scan; per-file progress follows.
			Loop = false;
			StopProgress();
			
			AnalyzeFiles(ics3Files, false);
			AnalyzeFiles(ics3BackupFiles, true);

			if (_summaryChanged)
			{
				// Sorting by path keeps the saved summary ordered no matter which folder a file
				// came from.
				Program.FileHandler.ConfigurationSummaryFile.Files = Program.FileHandler.ConfigurationSummaryFile.Files.OrderBy(f => f.Path).ToList();
				Program.FileHandler.ConfigurationSummaryFile.Save(Program.FileHandler.ConfigurationSummaryFilePath);
			}

			if (_invalidWdFiles.Any())
			{
				LogHandler.Log("{0} files have WDFN defined but do not contain the WheelchairDefinition", _invalidWdFiles.Count);
			}

			if (_invalidFiles.Any())
			{
				LogHandler.Log("{0} files could not be loaded", _invalidFiles.Count);
			}

			_invalidFiles.Clear();
			_invalidWdFiles.Clear();
			ics3Files.Clear();
			ics3BackupFiles.Clear();
		}

		protected override void InitializeFailed()
		{
			ShowMessage("The files could not be accessed!", null);
		}

		private void AnalyzeFiles(List<string> files, bool backup)
		{
			LogHandler.Log("Analyzing {0} files in {1}", files.Count, backup ? Program.PublicSettings.BackupFolder : Program.PublicSettings.ChairsFolder);

			foreach (string path in files)
			{
				// Paths are compared case-insensitively. Files already in the summary are not
				// loaded but still advance the progress.
				if (!Program.FileHandler.ConfigurationSummaryFile.Files.Any(summary => summary.Path.Equals(path, StringComparison.InvariantCultureIgnoreCase)))
				{
					try
					{
						ConfigurationFileIcs3 icsFile = new ConfigurationFileIcs3(path, false, false);

						// A file is accepted when it names no wheelchair definition file or when
						// that definition was read. Otherwise it goes to the invalid-definition
						// list.
						if (icsFile.WheelchairDefinitionFileName.IsNullOrEmpty() || icsFile.WheelchairDefinitionHasBeenRead)
						{
							Program.FileHandler.ConfigurationSummaryFile.AddWheelchairType(path, (icsFile).Type, backup);
							_summaryChanged = true;
						}
						else
						{
							_invalidWdFiles.Add(path);
						}
					}
					catch (Exception ex)
					{
						// Any load exception marks the file invalid and logs the message, and the
						// scan continues with the next file.
						_invalidFiles.Add(path);
						LogHandler.Log(string.Format("XML exception in {0}\r\n{1}", path, ex.Message));
					}
				}

				// For example, after the third of ten files the progress is 3 of 10, counted
				// across both folders.
				UpdateProgress(++_amountOfFilesRead, _amountOfFiles);
			}
		}
	}
}
