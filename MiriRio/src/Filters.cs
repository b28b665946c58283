/*
 * Provides file name patterns for file dialogs, one static property per kind of file. Each getter
 * builds a wildcard pattern by putting an asterisk before a fixed extension, so every read returns
 * a new string such as *.cab. The class keeps no state, and the properties can be read in any
 * order.
 */
namespace MiriRio
{
    /// <summary>
    /// Filter for file dialog
    /// </summary>
    [ClassName("Filters")]
    public static class Filters
    {
        #region properties
        /// <summary>
        /// cab files
        /// </summary>
        public static string Cab
        {
            // Yields *.cab, which matches any file name ending in .cab.
            get { return string.Format("*{0}", ".cab"); }
        }
        /// <summary>
        /// plt files
        /// </summary>
        public static string Plt
        {
            get { return string.Format("*{0}", ".plt"); }
        }
        /// <summary>
        /// xml files
        /// </summary>
        public static string Xml
        {
            // Like the other getters, this formats the extension into the pattern on each read
            // instead of storing a constant.
            get { return string.Format("*{0}", ".xml"); }
        }
        /// <summary>
        /// json files
        /// </summary>
        public static string Json
        {
            get { return string.Format("*{0}", ".json"); }
        }
        /// <summary>
        /// hex files
        /// </summary>
        public static string Hex
        {
            get { return string.Format("*{0}", ".hex"); }
        }
        /// <summary>
        /// bin files
        /// </summary>
        public static string Bin
        {
            get { return string.Format("*{0}", ".bin"); }
        }
        /// <summary>
        /// tlv files
        /// </summary>
        public static string Tlv
        {
            get { return string.Format("*{0}", ".tlv"); }
        }
        /// <summary>
        /// dev files
        /// </summary>
        public static string Dev
        {
            get { return string.Format("*{0}", ".dev"); }
        }
        /// <summary>
        /// Ics3 config files
        /// </summary>
        public static string Ics3Cfg
        {
            // Ics3 and Ics4 config files use different extensions (icscfg against ics4cfg), so
            // neither pattern matches the other's files.
            get { return string.Format("*{0}", ".icscfg"); }
        }
        /// <summary>
        /// Ics4 config files
        /// </summary>
        public static string Ics4Cfg
        {
            get { return string.Format("*{0}", ".ics4cfg"); }
        }
        /// <summary>
        /// Ics3 sub config files
        /// </summary>
        public static string Ics3Sub
        {
            // Sub config files follow the same split: icssub for Ics3 and ics4sub for Ics4.
            get { return string.Format("*{0}", ".icssub"); }
        }
        /// <summary>
        /// Ics4 sub config files
        /// </summary>
        public static string Ics4Sub
        {
            get { return string.Format("*{0}", ".ics4sub"); }
        }
        /// <summary>
        /// Ics3 global definition files
        /// </summary>
        public static string Ics3Def
        {
            // Global definition files are split the same way: icsdef against ics4def.
            get { return string.Format("*{0}", ".icsdef"); }
        }
        /// <summary>
        /// Ics4 global definition files
        /// </summary>
        public static string Ics4Def
        {
            get { return string.Format("*{0}", ".ics4def"); }
        }
        /// <summary>
        /// rnss files
        /// </summary>
        public static string Rnss
        {
            // Rnss and Rnsi patterns differ only in the last letter of the extension.
            get { return string.Format("*{0}", ".rnss"); }
        }
        /// <summary>
        /// rnsi files
        /// </summary>
        public static string Rnsi
        {
            get { return string.Format("*{0}", ".rnsi"); }
        }
        /// <summary>
        /// zip files
        /// </summary>
        public static string Zip
        {
            get { return string.Format("*{0}", ".zip"); }
        }
        /// <summary>
        /// log files
        /// </summary>
        public static string Log
        {
            get { return string.Format("*{0}", ".log"); }
        }
        /// <summary>
        /// txt files
        /// </summary>
        public static string Txt
        {
            get { return string.Format("*{0}", ".txt"); }
        }
        /// <summary>
        /// prg files
        /// </summary>
        public static string Prg
        {
            get { return string.Format("*{0}", ".prg"); }
        }
        /// <summary>
        /// r-net files
        /// </summary>
        public static string Rnet
        {
            // The extension contains a hyphen, giving *.r-net; the hyphen has no wildcard meaning.
            get { return string.Format("*{0}", ".r-net"); }
        }
        /// <summary>
        /// po files
        /// </summary>
        public static string Po
        {
            get { return string.Format("*{0}", ".po"); }
        }
        /// <summary>
        /// xls files
        /// </summary>
        public static string Xls
        {
            // Used as a Directory.GetFiles search pattern, *.xls also matches .xlsx names, because
            // a three-letter extension after an asterisk matches longer extensions that begin with
            // it.
            get { return string.Format("*{0}", ".xls"); }
        }
        /// <summary>
        /// xlsx files
        /// </summary>
        public static string Xlsx
        {
            // With a four-letter extension, *.xlsx as a search pattern matches only names ending
            // in .xlsx.
            get { return string.Format("*{0}", ".xlsx"); }
        }
        /// <summary>
        /// png files
        /// </summary>
        public static string Png
        {
            get { return string.Format("*{0}", ".png"); }
        }
        /// <summary>
        /// lic files
        /// </summary>
        public static string Lic
        {
            get { return string.Format("*{0}", ".lic"); }
        }
        /// <summary>
        /// oct files
        /// </summary>
        public static string Oct
        {
            get { return string.Format("*{0}", ".oct"); }
        }
        #endregion
    }
}
