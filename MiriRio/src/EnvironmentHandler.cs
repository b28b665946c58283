/*
 * Central static registry of where the application lives and keeps its data. Every directory and
 * file path is computed on first read, cached in a static field and reused, and most directory
 * getters also create the folder. Paths hang off two roots: folders beside the executable
 * (RootDirectory) and per-user folders under AppDataDirectory, whose location depends on which
 * drive the program runs from. Settings and translation objects are likewise built once on first
 * access and shared. A static constructor looks for a Development.lic file on removable drives,
 * and the remaining helpers map drive-specific folder lists and scan folder trees for files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace MiriRio
{
    [ClassName("EnvironmentHandler")]
    public static class EnvironmentHandler
    {
        /// <summary>
        /// Sub-folder and file names that the path getters below join onto RootDirectory,
        /// AppDataDirectory, FilesDirectory or TranslationsDirectory; changing one moves where
        /// existing data is looked for.
        /// </summary>
        private const string TestSubFolder = "Test";
        private const string ProductionHistorySubFolder = "ProductionHistory";
        private const string TestResultsSubFolder = "TestResults";
        private const string TempSubFolder = "Temp";
        private const string AppDataSubFolder = "AppData";
        private const string FilesSubFolder = "Files";
        private const string FirmwareSubFolder = "Firmware";
        private const string ConfigFilesSubFolder = "ConfigFiles";
        private const string TranslationsSubFolder = "Translations";
        private const string DocumentsSubFolder = "Documents";
        private const string LogFilesSubFolder = "LogFiles";
        private const string HexFilesSubFolder = "HexFiles";
        private const string BinFilesSubFolder = "BinFiles";
        private const string LicenseFileName = "License.lic";
        private const string SettingsFileName = "Settings.xml";
        private const string PortSettingsFileName = "SettingsPort.xml";
        private const string UserInterfaceSettingsFileName = "SettingsUserInterface.xml";
        private const string GlobalSettingsFileName = "SettingsGlobal.xml";
        private const string SwitchboxSettingsFileName = "SettingsSwitchbox.xml";
        private const string IdSettingsFileName = "SettingsId.xml";
        private const string TranslationKeysFileName = "TranslationKeys.xml";
        private const string TranslationStringsFileName = "TranslationStrings.xml";
        /// <summary>
        /// File name of the library whose version MiriRioVersion reads; MiriRioPath resolves it
        /// beside the executable.
        /// </summary>
        private const string MiriRio = "MiriRio.dll";

        /// <summary>
        /// Raised only by TriggerLanguageChangedEvent; handlers take no arguments.
        /// </summary>
        public static event Delegates.Empty LanguageChangedEvent;

        /// <summary>
        /// Drive letters counted as supported, stored lowercase; every lookup lowers the current
        /// drive letter first, so 'C' matches 'c'.
        /// </summary>
        private static List<char> _supportedApplicationDrives = new List<char> { 'c', 'j', 'q' };
        /// <summary>
        /// Backing caches for the lazy getters: null until first read, then fixed for the rest of
        /// the process, since nothing in this class resets them.
        /// </summary>
        private static string _appDataDirectory;
        private static string _rootDirectory;
        private static string _testDirectory;
        private static string _productionHistoryDirectory;
        private static string _testResultsDirectory;
        private static string _tempDirectory;
        private static string _filesDirectory;
        private static string _firmwareDirectory;
        private static string _configFilesDirectory;
        private static string _translationsDirectory;
        private static string _documentsDirectory;
        private static string _privateLogFilesDirectory;
        private static string _publicLogFilesDirectory;
        private static string _hexFilesDirectory;
        private static string _binFilesDirectory;
        private static string _miriRioPath;
        private static string _licensePath;
        private static string _publicSettingsPath;
        private static string _privateSettingsPath;
        private static string _portSettingsPath;
        private static string _userInterfaceSettingsPath;
        private static string _translationsFilePath;
        private static string _translationsCfgFilePath;
        private static string _globalSettingsPath;
        private static string _switchboxSettingsPath;
        private static string _switchboxPrivateSettingsPath;
        private static string _idSettingsPath;
        /// <summary>
        /// Settings and translation objects, each created once on first access and shared by every
        /// caller afterwards.
        /// </summary>
        private static PortSettings _portSettings;
        private static UserInterfaceSettings _userInterfaceSettings;
        private static GlobalSettings _globalSettings;
        private static IdSettings _idSettings;
        private static SwitchboxPublicSettings _switchboxPublicSettings;
        private static SwitchboxPrivateSettings _switchboxPrivateSettings;
        private static TranslationKeysFile _translationKeysFile;
        private static TranslationStringsFile _translationStringsFile;

        public static bool NoLogging { get; set; }

        public static bool AutoSendLogFile
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Reads the entry assembly's version resource on every access without caching, so each
        /// company, name or version read below triggers a fresh read.
        /// </summary>
        private static FileVersionInfo ApplicationInfo
        {
            get
            {
                return FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
            }
        }
        public static string ApplicationCompany
        {
            get
            {
                return ApplicationInfo.CompanyName;
            }
        }
        public static string ApplicationName
        {
            get
            {
                return ApplicationInfo.ProductName;
            }
        }
        public static string ApplicationVersion
        {
            get
            {
                return ApplicationInfo.ProductVersion;
            }
        }
        public static object ApplicationVersionShort
        {
            get
            {
                return String.Format("{0}.{1}", ApplicationInfo.ProductMajorPart, ApplicationInfo.ProductMinorPart);
            }
        }
        /// <summary>
        /// Takes the first character of RootDirectory, so a root of D:\Tools gives 'D'. The letter
        /// keeps its case, which is why callers lower it before comparing.
        /// </summary>
        public static char ApplicationDrive
        {
            get
            {
                // A Linux root is the local disk.
                return RootDirectory[0] == '/' ? 'c' : RootDirectory[0];
            }
        }
        public static string ApprovedTxtFileName
        {
            get
            {
                return "approvedTxtFiles.app";
            }
        }
        public static string ApprovedPrgFileName
        {
            get
            {
                return "approvedPrgFiles.app";
            }
        }
        /// <summary>
        /// Loads the assembly at MiriRioPath only to read its version number; Assembly.LoadFrom
        /// throws if the file is not there.
        /// </summary>
        public static string MiriRioVersion
        {
            get
            {
                return Assembly.LoadFrom(MiriRioPath).GetName().Version.ToString();
            }
        }
        public static bool Debugging
        {
            get
            {
                return Debugger.IsAttached;
            }
        }
        public static bool DebugMode
        {
            get
            {
                return false;
            }
        }
        public static bool RunningOnC
        {
            get
            {
                // Compares the lowered drive letter, so a program on C:\ or c:\ both count.
                return Char.ToLower(ApplicationDrive) == 'c';
            }
        }
        public static bool RunningInPuTim
        {
            get
            {
                // Same lowered comparison as RunningOnC, for drive 'j'.
                return Char.ToLower(ApplicationDrive) == 'j';
            }
        }
        public static bool RunningOnDevelopmentPc
        {
            get
            {
                // True when the current user name and machine name match one of the listed pairs,
                // both compared ignoring case, or when the static constructor found a
                // Development.lic on a removable drive.
                return
                    IsRunningOn("devuser01", "devhost01.example") ||
                    IsRunningOn("devuser02", "devhost02.example") ||
                    IsRunningOn("devuser03", "devhost03.example") ||
                    IsRunningOn("devuser04", "devhost04.example") ||
                    IsRunningOn("devuser05", "devhost05.example") ||
                    DevelopmentUsbStickConnected;
            }
        }
        /// <summary>
        /// Set by the static constructor; because it is publicly settable, a later assignment
        /// overrides the drive scan.
        /// </summary>
        public static bool DevelopmentUsbStickConnected { get; set; }
        public static bool RunningOnCoDevelopmentPc
        {
            get
            {
                // Same pair matching as RunningOnDevelopmentPc, but without the removable-drive
                // check; a user counts only on the machine paired with them.
                return
                    IsRunningOn("devuser06", "devhost06.example") ||
                    IsRunningOn("devuser07", "devhost06.example") ||
                    IsRunningOn("devuser08", "devhost07.example") ||
                    IsRunningOn("devuser09", "devhost07.example") ||
                    IsRunningOn("devuser10", "devhost08.example") ||
                    IsRunningOn("devuser05", "devhost09.example") ||
                    IsRunningOn("devuser11", "devhost10.example") ||
                    IsRunningOn("devuser12", "devhost11.example") ||
                    IsRunningOn("devuser13", "devhost12.example") ||
                    IsRunningOn("devuser14", "devhost13.example");
            }
        }
        public static bool RunningFromSupportedDrive
        {
            get
            {
                // For example, a program on Q:\ gives true and one on D:\ gives false; this
                // decides where AppDataDirectory is placed and how GetFirst and GetAll choose
                // folders.
                return _supportedApplicationDrives.Contains(Char.ToLower(ApplicationDrive));
            }
        }
        /// <summary>
        /// Cached directory of the executable; ApplicationDrive and every root-based path derive
        /// from it.
        /// </summary>
        public static string RootDirectory
        {
            get
            {
                // Bestäm programmets rotkatalog
                return _rootDirectory ?? (_rootDirectory = Application.ExecutablePath.FileGetDirectoryName());
            }
        }
        public static string AppDataDirectory
        {
            get
            {
                // Bestäm programmets appdatakatalog
                if (_appDataDirectory.IsNullOrEmpty())
                {
                    // On a supported drive, app data goes to the per-user ApplicationData folder
                    // with Company\Product beneath it.
                    if (RunningFromSupportedDrive)
                    {
                        _appDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).DirCombine(ApplicationCompany).DirCombine(ApplicationName);
                        _appDataDirectory.DirCreate();
                    }
                    else
                    {
                        // Otherwise it goes on the program's own drive. For example, a program on
                        // E: gets E:\AppData\Company\Product.
                        _appDataDirectory = String.Format("{0}:\\", ApplicationDrive).DirCombine(AppDataSubFolder).DirCombine(ApplicationCompany).DirCombine(ApplicationName);
                        _appDataDirectory.DirCreate();
                        // If the folder still does not exist after the create attempt, fall back
                        // to the same per-user location used for supported drives.
                        if (!_appDataDirectory.DirExists())
                        {
                            _appDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).DirCombine(ApplicationCompany).DirCombine(ApplicationName);
                            _appDataDirectory.DirCreate();
                        }
                    }
                }
                return _appDataDirectory;
            }
        }
        public static string TestDirectory
        {
            get
            {
                // Bestäm programmets testkatalog
                if (_testDirectory.IsNullOrEmpty())
                {
                    // Root-based folders are created on first read; later reads return the cached
                    // string without checking that the folder still exists.
                    _testDirectory = RootDirectory.DirCombine(TestSubFolder);
                    _testDirectory.DirCreate();
                }
                return _testDirectory;
            }
        }
        public static string ProductionHistoryDirectory
        {
            get
            {
                // Bestäm programmets historikkatalog
                if (_productionHistoryDirectory.IsNullOrEmpty())
                {
                    _productionHistoryDirectory = RootDirectory.DirCombine(ProductionHistorySubFolder);
                    _productionHistoryDirectory.DirCreate();
                }
                return _productionHistoryDirectory;
            }
        }
        public static string TestResultsDirectory
        {
            get
            {
                // Bestäm programmets testresultatkatalog
                if (_testResultsDirectory.IsNullOrEmpty())
                {
                    // Based on AppDataDirectory, so the first read here also resolves and creates
                    // the app data folder.
                    _testResultsDirectory = AppDataDirectory.DirCombine(TestResultsSubFolder);
                    _testResultsDirectory.DirCreate();
                }
                return _testResultsDirectory;
            }
        }
        public static string TempDirectory
        {
            get
            {
                // Bestäm programmets tempkatalog
                if (_tempDirectory.IsNullOrEmpty())
                {
                    _tempDirectory = AppDataDirectory.DirCombine(TempSubFolder);
                    _tempDirectory.DirCreate();
                }
                return _tempDirectory;
            }
        }
        public static string FilesDirectory
        {
            get
            {
                // Bestäm programmets filkatalog
                if (_filesDirectory.IsNullOrEmpty())
                {
                    _filesDirectory = RootDirectory.DirCombine(FilesSubFolder);
                    _filesDirectory.DirCreate();
                }
                return _filesDirectory;
            }
        }
        public static string FirmwareDirectory
        {
            get
            {
                // Bestäm programmets firmwarekatalog
                if (_firmwareDirectory.IsNullOrEmpty())
                {
                    _firmwareDirectory = RootDirectory.DirCombine(FirmwareSubFolder);
                    _firmwareDirectory.DirCreate();
                }
                return _firmwareDirectory;
            }
        }
        public static string ConfigFilesDirectory
        {
            get
            {
                // Bestäm programmets konfigurationsfilerskatalog
                if (_configFilesDirectory.IsNullOrEmpty())
                {
                    _configFilesDirectory = AppDataDirectory.DirCombine(ConfigFilesSubFolder);
                    _configFilesDirectory.DirCreate();
                }
                return _configFilesDirectory;
            }
        }
        public static string TranslationsDirectory
        {
            get
            {
                // Bestäm programmets översättningskatalog
                if (_translationsDirectory.IsNullOrEmpty())
                {
                    _translationsDirectory = RootDirectory.DirCombine(TranslationsSubFolder);
                    _translationsDirectory.DirCreate();
                }
                return _translationsDirectory;
            }
        }
        public static string DocumentsDirectory
        {
            get
            {
                // Bestäm programmets dokumentationskatalog
                if (_documentsDirectory.IsNullOrEmpty())
                {
                    _documentsDirectory = RootDirectory.DirCombine(DocumentsSubFolder);
                    // Vi ska inte skapa denna katalogen, den finns troligen inte
                }
                return _documentsDirectory;
            }
        }
        public static string MiriRioPath
        {
            get
            {
                // Bestäm sökvägen för programmets DLL-fil
                if (_miriRioPath.IsNullOrEmpty())
                {
                    // Only builds the path; nothing is created or checked here.
                    _miriRioPath = RootDirectory.DirCombine(MiriRio);
                }
                return _miriRioPath;
            }
        }
        public static string LicensePath
        {
            get
            {
                // Bestäm sökvägen till licensfilen
                if (_licensePath.IsNullOrEmpty())
                {
                    // Path only; a missing licence file is not detected here.
                    _licensePath = AppDataDirectory.DirCombine(LicenseFileName);
                }
                return _licensePath;
            }
        }
        public static string PrivateLogFilesDirectory
        {
            get
            {
                // Bestäm programmets privata logg-filskatalog
                if (_privateLogFilesDirectory.IsNullOrEmpty())
                {
                    _privateLogFilesDirectory = AppDataDirectory.DirCombine(LogFilesSubFolder);
                    _privateLogFilesDirectory.DirCreate();
                }
                return _privateLogFilesDirectory;
            }
        }
        public static string PublicLogFilesDirectory
        {
            get
            {
                // Bestäm programmets publika logg-filskatalog
                if (_publicLogFilesDirectory.IsNullOrEmpty())
                {
                    // Taken from the global settings, so the first read here may construct
                    // GlobalSettings and load its file.
                    string dir = GlobalSettings.ProductionHistoryDirectory;
                    if (dir.IsNullOrEmpty())
                    {
                        // Returns empty without caching, so a later read tries again once the
                        // setting has a value.
                        return String.Empty;
                    }
                    _publicLogFilesDirectory = dir.DirCombine(LogFilesSubFolder).DirCombine(ApplicationName);
                    _publicLogFilesDirectory.DirCreate();
                }
                return _publicLogFilesDirectory;
            }
        }
        public static string GlobalSettingsPath
        {
            get
            {
                // Bestäm sökvägen till den globala inställningsfilen 
                if (_globalSettingsPath.IsNullOrEmpty())
                {
                    // Public settings files sit in FilesDirectory beside the executable, while the
                    // private variants use the same file names under AppDataDirectory.
                    _globalSettingsPath = FilesDirectory.DirCombine(GlobalSettingsFileName);
                }
                return _globalSettingsPath;
            }
        }
        public static string SwitchboxSettingsPath
        {
            get
            {
                // Bestäm sökvägen till den globala växelkortsinställningsfilen 
                if (_switchboxSettingsPath.IsNullOrEmpty())
                {
                    _switchboxSettingsPath = FilesDirectory.DirCombine(SwitchboxSettingsFileName);
                }
                return _switchboxSettingsPath;
            }
        }
        public static string SwitchboxPrivateSettingsPath
        {
            get
            {
                // Bestäm sökvägen till den privata växelkortsinställningsfilen 
                if (_switchboxPrivateSettingsPath.IsNullOrEmpty())
                {
                    // Uses the same file name as SwitchboxSettingsPath; the two differ only in
                    // being under AppDataDirectory.
                    _switchboxPrivateSettingsPath = AppDataDirectory.DirCombine(SwitchboxSettingsFileName);
                }
                return _switchboxPrivateSettingsPath;
            }
        }
        public static string IdSettingsPath
        {
            get
            {
                // Bestäm sökvägen till den globala ID-inställningsfilen 
                if (_idSettingsPath.IsNullOrEmpty())
                {
                    _idSettingsPath = FilesDirectory.DirCombine(IdSettingsFileName);
                }
                return _idSettingsPath;
            }
        }
        public static string PublicSettingsPath
        {
            get
            {
                // Bestäm sökvägen till den publika Settings.xml filen 
                if (_publicSettingsPath.IsNullOrEmpty())
                {
                    _publicSettingsPath = FilesDirectory.DirCombine(SettingsFileName);
                }
                return _publicSettingsPath;
            }
        }
        public static string PrivateSettingsPath
        {
            get
            {
                // Bestäm sökvägen till den privata Settings.xml filen 
                if (_privateSettingsPath.IsNullOrEmpty())
                {
                    _privateSettingsPath = AppDataDirectory.DirCombine(SettingsFileName);
                }
                return _privateSettingsPath;
            }
        }
        public static string PortSettingsPath
        {
            get
            {
                // Bestäm sökvägen till port-inställningsfilen 
                if (_portSettingsPath.IsNullOrEmpty())
                {
                    _portSettingsPath = AppDataDirectory.DirCombine(PortSettingsFileName);
                }
                return _portSettingsPath;
            }
        }
        public static string UserInterfaceSettingsPath
        {
            get
            {
                // Bestäm sökvägen till gränsnittsinställningsfilen 
                if (_userInterfaceSettingsPath.IsNullOrEmpty())
                {
                    _userInterfaceSettingsPath = AppDataDirectory.DirCombine(UserInterfaceSettingsFileName);
                }
                return _userInterfaceSettingsPath;
            }
        }
        public static string TranslationsFilePath
        {
            get
            {
                // Bestäm sökvägen till översättningsfilen 
                if (_translationsFilePath.IsNullOrEmpty())
                {
                    // TranslationsFilePath points at the keys file, and TranslationsCfgFilePath at
                    // the strings file.
                    _translationsFilePath = TranslationsDirectory.DirCombine(TranslationKeysFileName);
                }
                return _translationsFilePath;
            }
        }
        public static string TranslationsCfgFilePath
        {
            get
            {
                // Bestäm sökvägen till översättningskonfigurationsfilen 
                if (_translationsCfgFilePath.IsNullOrEmpty())
                {
                    _translationsCfgFilePath = TranslationsDirectory.DirCombine(TranslationStringsFileName);
                }
                return _translationsCfgFilePath;
            }
        }
        public static string HexFilesDirectory
        {
            get
            {
                // Bestäm programmets hex-filskatalog
                if (_hexFilesDirectory.IsNullOrEmpty())
                {
                    _hexFilesDirectory = RootDirectory.DirCombine(HexFilesSubFolder);
                    _hexFilesDirectory.DirCreate();
                }
                return _hexFilesDirectory;
            }
        }
        public static string BinFilesDirectory
        {
            get
            {
                // Bestäm programmets bin-filskatalog
                if (_binFilesDirectory.IsNullOrEmpty())
                {
                    _binFilesDirectory = RootDirectory.DirCombine(BinFilesSubFolder);
                    _binFilesDirectory.DirCreate();
                }
                return _binFilesDirectory;
            }
        }
        public static PortSettings PortSettings
        {
            get
            {
                // Every settings object here is constructed with false on first access and then
                // reused for the rest of the process.
                return _portSettings ?? (_portSettings = new PortSettings(false));
            }
        }
        public static UserInterfaceSettings UserInterfaceSettings
        {
            get
            {
                return _userInterfaceSettings ?? (_userInterfaceSettings = new UserInterfaceSettings(false));
            }
        }
        public static GlobalSettings GlobalSettings
        {
            get
            {
                return _globalSettings ?? (_globalSettings = new GlobalSettings(false));
            }
        }
        public static IdSettings IdSettings
        {
            get
            {
                return _idSettings ?? (_idSettings = new IdSettings(false));
            }
        }
        public static SwitchboxPublicSettings SwitchboxPublicSettings
        {
            get
            {
                return _switchboxPublicSettings ?? (_switchboxPublicSettings = new SwitchboxPublicSettings(false));
            }
        }
        public static SwitchboxPrivateSettings SwitchboxPrivateSettings
        {
            get
            {
                return _switchboxPrivateSettings ?? (_switchboxPrivateSettings = new SwitchboxPrivateSettings(false));
            }
        }
        public static TranslationKeysFile TranslationKeysFile
        {
            get
            {
                return _translationKeysFile ?? (_translationKeysFile = new TranslationKeysFile(false));
            }
        }
        public static TranslationStringsFile TranslationStringsFile
        {
            get
            {
                return _translationStringsFile ?? (_translationStringsFile = new TranslationStringsFile(false));
            }
        }
        public static bool LogFtdiData { get; set; }
        public static bool LogFtdiAscii { get; set; }
        public static bool LogSerialData { get; set; }

        static EnvironmentHandler()
        {
            // Runs once, before the class is first used. Only removable drives that report ready
            // are scanned, so an empty card reader is skipped.
            DriveInfo[] declaredDrives = (from di in DriveInfo.GetDrives() where di.DriveType == DriveType.Removable && di.IsReady select di).ToArray();
            foreach (DriveInfo drive in declaredDrives)
            {
                // Looks for Development\Development.lic at the drive root and stops at the first
                // drive that has it.
                string driveFile = drive.Name.DirCombine("Development").DirCombine("Development.lic");
                if (driveFile.FileExists())
                {
                    DevelopmentUsbStickConnected = true;
                    break;
                }
            }
        }

        private static bool IsRunningOn(string userName, string machineName)
        {
            // Both the user name and the machine name must match, ignoring case.
            return Environment.UserName.Equals(userName, StringComparison.InvariantCultureIgnoreCase) && Environment.MachineName.Equals(machineName, StringComparison.InvariantCultureIgnoreCase);
        }
        public static void TriggerLanguageChangedEvent()
        {
            // Copies the delegate first, so an unsubscribe between the null check and the call
            // cannot leave a null to invoke.
            Delegates.Empty handler = LanguageChangedEvent;
            if (handler != null)
            {
                handler();
            }
        }
        #region Directories
        /// <summary>
        /// Picks one folder from a list of candidates. On a supported drive it returns the first
        /// entry that starts with the program's drive letter, or null if there is none. Otherwise
        /// it takes the first entry starting with C and swaps that letter for the program's drive.
        /// </summary>
        public static string GetFirst(List<string> strings)
        {
            if (RunningFromSupportedDrive)
            {
                return strings.FirstOrDefault(folder => folder.StartsWith(ApplicationDrive.ToString(), StringComparison.InvariantCultureIgnoreCase));
            }
            string dir = strings.FirstOrDefault(folder => folder.StartsWith("C", StringComparison.InvariantCultureIgnoreCase));
            if (dir.IsNullOrEmpty())
            {
                // No C entry: null is passed straight back.
                return dir;
            }
            // Keeps everything after the first character. For example, C:\Data with the program on
            // E gives E:\Data.
            return String.Format("{0}{1}", ApplicationDrive, dir.Substring(1, dir.Length - 1));
        }
        /// <summary>
        /// Same selection as GetFirst, but keeps every match in input order; the result is an empty
        /// list when nothing matches.
        /// </summary>
        public static List<string> GetAll(List<string> strings)
        {
            if (RunningFromSupportedDrive)
            {
                return strings.Where(folder => folder.StartsWith(ApplicationDrive.ToString(), StringComparison.InvariantCultureIgnoreCase)).ToList();
            }
            List<string> dirList = strings.Where(folder => folder.StartsWith("C", StringComparison.InvariantCultureIgnoreCase)).ToList();
            return dirList.Select(dir => String.Format("{0}{1}", ApplicationDrive, dir.Substring(1, dir.Length - 1))).ToList();
        }
        #endregion
        #region Files
        /// <summary>
        /// Collects files matching any filter in directory and all of its subfolders. A missing
        /// directory gives an empty list. Folders that DirIsOld flags, including the top one, are
        /// skipped unless oldFiles is true.
        /// </summary>
        public static List<string> ScanDir(string directory, string[] filters, bool oldFiles)
        {
            List<string> files = new List<string>();
            if (directory.DirExists())
            {
                if (oldFiles || !directory.DirIsOld())
                {
                    files.AddRange(ScanFolder(directory, filters, oldFiles));
                    // Sorted once over the whole tree, so files from different subfolders end up
                    // interleaved by plain string order. A file matching two filters appears
                    // twice.
                    files.Sort();
                }
            }
            return files;
        }

        /// <summary>
        /// Single-filter overload that wraps the filter in a one-element array.
        /// </summary>
        public static List<string> ScanDir(string directory, string filter, bool oldFiles)
        {
            return ScanDir(directory, new[] { filter }, oldFiles);
        }

        /// <summary>
        /// Recursive worker. It adds this folder's matches filter by filter, then descends into
        /// each subfolder that passes the age check, with no depth limit.
        /// </summary>
        private static List<string> ScanFolder(string folder, string[] filters, bool oldFiles)
        {
            List<string> files = new List<string>();
            if (folder.DirExists())
            {
                // Null results from DirGetFiles are dropped instead of being added.
                foreach (List<string> fileList in filters.Select(f => folder.DirGetFiles(false, f)).Where(list => list != null))
                {
                    files.AddRange(fileList);
                }
                foreach (string subFolder in folder.DirGetDirectories())
                {
                    if (oldFiles || !subFolder.DirIsOld())
                    {
                        files.AddRange(ScanFolder(subFolder, filters, oldFiles));
                    }
                }
            }
            return files;
        }
        #endregion
    }
}
