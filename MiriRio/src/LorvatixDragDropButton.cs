/*
 * Turns a button into a drop target for files dragged onto it. DragEnter accepts or refuses the
 * drag by file count and extension. On drop, the file paths are passed as a list to the button's
 * click action. The handlers are wired in the constructor and unwired in Dispose.
 */
#region Using Directives

using MiriRio.Services.Environment;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

#endregion Using Directives

namespace MiriRio
{
    [ClassName("LorvatixDragDropButton")]
    public class LorvatixDragDropButton : LorvatixButton, IDisposable
    {
        #region Properties

        public bool MultipleFilesAllowed { get; set; }
        public List<string> Extensions { get; set; }

        #endregion Properties

        #region Constructors

        public LorvatixDragDropButton(CustomToolTip toolTip, int x, int y, int width, LorvatixFont font, TranslationObject translation, Action<List<string>> clickAction = null, bool enabled = true) :
            base(toolTip, x, y, width, font, translation, clickAction, enabled, false)
        {
            // AllowDrop must be true, or Windows Forms raises no drag events on this control.
            AllowDrop = true;
            DragEnter += Button_DragEnter;
            DragDrop += Button_DragDrop;
        }

        #endregion Constructors

        #region Events

        private void Button_DragEnter(object sender, DragEventArgs e)
        {
            // GetData returns null when the dragged data holds no file list, so such data is
            // refused before Length is read.
            var files = (string[])e.Data.GetData(DataFormats.FileDrop, false);

            if (files == null)
            {
                e.Effect = DragDropEffects.None;
                return;
            }

            // With MultipleFilesAllowed false, dragging two or more files is refused, while a
            // single file passes on.
            if (!MultipleFilesAllowed && files.Length > 1)
            {
                e.Effect = DragDropEffects.None;
                return;
            }

            // A non-empty Extensions list acts as a whitelist: one file whose extension, as
            // Path.GetSafeExtension gives it, is not listed refuses the whole drag. An empty list
            // accepts any extension, and Extensions must not be null, because Count is read first.
            if (Extensions.Count > 0 && files.Any(f => !Extensions.Contains(Path.GetSafeExtension(f))))
            {
                e.Effect = DragDropEffects.None;
                return;
            }

            e.Effect = DragDropEffects.All;
        }

        private void Button_DragDrop(object sender, DragEventArgs e)
        {
            var files = (string[])e.Data.GetData(DataFormats.FileDrop, false);
            // Repeats the count rule of DragEnter when the drop happens, so an empty list or more
            // files than allowed runs no action.
            if (files.Length > 0 && (MultipleFilesAllowed || files.Length == 1))
                ClickAction.Execute(files.ToList());
        }

        #endregion Events

        /// <summary>
        /// Hides the base Dispose instead of overriding it, so the unsubscribing runs only when
        /// this is called on this type or through IDisposable, not through a LorvatixButton
        /// reference.
        /// </summary>
        public new void Dispose()
        {
            DragEnter -= Button_DragEnter;
            DragDrop -= Button_DragDrop;

            base.Dispose();
        }
    }
}
