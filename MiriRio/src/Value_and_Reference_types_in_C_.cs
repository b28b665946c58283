/*
 * Two sets of static helpers: one formats the current local time as strings, and the other hands
 * out bitmaps from the project resources. Neither class keeps state. Every getter reads
 * DateTime.Now or the resource store when it is called, so two reads of the same property can give
 * different results.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiriRio {
    /// <summary>
    /// Each getter calls DateTime.Now afresh, so reading Now and then Time can straddle a second
    /// boundary. If several parts must agree, read DateTime.Now once and format that value.
    /// </summary>
    [ClassName("DateTimeMethods")]
    public static class DateTimeMethods {
        public static string Now {
            // HH is the 24-hour clock, so 2:05:09 pm gives 14:05:09. In custom formats ':' is the
            // culture's time separator, while '-' and the space stay literal.
            get { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); }
        }
        public static string NowMs {
            get { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"); }
        }
        public static string DateTimeFileName {
            // Hyphens replace colons because Windows file names cannot contain ':'. Fields run
            // from largest to smallest, so names within one century sort by time.
            get { return DateTime.Now.ToString("yy-MM-dd HH-mm-ss"); }
        }
        public static string DateTimeFileNameMs {
            // fff appends three zero-padded millisecond digits; 42 ms gives 14-05-09-042.
            get { return DateTime.Now.ToString("yy-MM-dd HH-mm-ss-fff"); }
        }
        public static string DateTimeShort {
            get { return DateTime.Now.ToString("yyMMdd HH:mm"); }
        }
        public static string DateShort {
            // No separators and a two-digit year, so every result is six digits long.
            get { return DateTime.Now.ToString("yyMMdd"); }
        }
        public static string Time {
            get { return DateTime.Now.ToString("HH:mm:ss"); }
        }
        public static string TimeMs {
            get { return DateTime.Now.ToString("HH:mm:ss.fff"); }
        }
        public static string TimeShort {
            get { return DateTime.Now.ToString("HH:mm"); }
        }
    }

    [ClassName("Bitmaps")]
    public static class Bitmaps {
        public static Bitmap CheckboxChecked { get { return Properties.Resources.CheckboxCheckedGreyCharcoal; } }
        public static Bitmap CheckboxUnchecked { get { return Properties.Resources.CheckboxUncheckedGreyCharcoal; } }
        public static Bitmap CheckboxUncheckable { get { return Properties.Resources.CheckboxUncheckableGreyCharcoal; } }
        public static Bitmap Close { get { return Properties.Resources.CloseWhite; } }
        public static Bitmap Delete { get { return Properties.Resources.DeleteWhite; } }
        public static Bitmap Email { get { return Properties.Resources.EmailWhite; } }
        public static Bitmap Error { get { return Properties.Resources.Error; } }
        public static Bitmap Expand { get { return Properties.Resources.ExpandWhite; } }
        public static Bitmap Flash { get { return Properties.Resources.FlashWhite; } }
        public static Bitmap Help { get { return Properties.Resources.HelpWhite; } }
        public static Bitmap Info { get { return Properties.Resources.InfoWhite; } }
        public static Bitmap Language { get { return Properties.Resources.LanguageWhite; } }
        public static Bitmap Manual { get { return Properties.Resources.ManualWhite; } }
        public static Bitmap Maximize { get { return Properties.Resources.MaximizeWhite; } }
        /// <summary>
        /// MaximizeRestore reads the Maximize2White entry, not one named Restore.
        /// </summary>
        public static Bitmap MaximizeRestore { get { return Properties.Resources.Maximize2White; } }
        public static Bitmap Menu { get { return Properties.Resources.MenuWhite; } }
        public static Bitmap Minimize { get { return Properties.Resources.MinimizeWhite; } }
        public static Bitmap Password { get { return Properties.Resources.PasswordWhite; } }
        public static Bitmap Lorvatix { get { return Properties.Resources.LorvatixWhite; } }
        public static Bitmap Rescue { get { return Properties.Resources.RescueWhite; } }
        public static Bitmap Restart { get { return Properties.Resources.RestartWhite; } }
        public static Bitmap Search { get { return Properties.Resources.SearchWhite; } }
        public static Bitmap Settings { get { return Properties.Resources.SettingsWhite; } }
        public static Bitmap Success { get { return Properties.Resources.Success; } }
        public static Bitmap ToDo { get { return Properties.Resources.ToDo; } }
        public static Bitmap ToggleOff { get { return Properties.Resources.ToggleOff; } }
        public static Bitmap ToggleOn { get { return Properties.Resources.ToggleOn; } }
        public static Bitmap Undo { get { return Properties.Resources.UndoWhite; } }
        public static Bitmap Usb { get { return Properties.Resources.UsbWhite; } }
        public static Bitmap User { get { return Properties.Resources.UserWhite; } }
        public static Bitmap Warning { get { return Properties.Resources.Warning; } }
    }
}
