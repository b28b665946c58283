/*
 * A debug log window placed to the right of its parent main form, whose text box the parent fills
 * with log lines. The parent reads IsVisible, true from Shown until Closing, to decide whether to
 * forward lines and whether to reposition this window instead of creating another. Closing
 * disposes the text box and drops the parent reference. Two menu buttons clear the text and open
 * the log file's folder.
 */
#region Using

using System;
using System.Drawing;
using System.Windows.Forms;

#endregion

namespace MiriRio
{
	[ClassName("LorvatixLogForm")]
	public class LorvatixLogForm : AbstractMainForm
	{
		#region Private fields

		private LorvatixMainForm _parent;

		#endregion

		#region Public properties

		public bool IsVisible { get; private set; }
		public LorvatixTextBox TextBox { get; private set; }

		/// <summary>
		/// The window appears without taking focus from the main form.
		/// </summary>
		protected override bool ShowWithoutActivation => true;

		#endregion

		#region Constructors

		public LorvatixLogForm(LorvatixMainForm parent, Bitmap application, Icon icon) :
			base(new Size(500, 250), application, icon)
		{
			_parent = parent;

			// Manual start position keeps the Location set by RestoreLocationAndSize from being
			// overridden.
			StartPosition = FormStartPosition.Manual;

			RestoreLocationAndSize();
        }

        #endregion

        #region Protected methods

        protected override void Form_Load()
		{
			AddMenuButton("ClearLogForm", Bitmaps.Undo, TranslationKeys.ToolTips_ClearDebugInfo, () => InvokeClearTextBox(TextBox));
			AddMenuButton("OpenLogFolder", Bitmaps.Manual, TranslationKeys.ToolTips_OpenLogFolder, () => LogHandler.LogFile.FileOpenDirectory());

			AddControl(TextBox = new LorvatixTextBox(0, 0, PanelBody.Width, PanelBody.Height, TranslationKeys.Empty, false));
		}

		protected override void Form_Shown()
		{
			IsVisible = true;
		}

		protected override void Form_ResizeEnd()
		{
			Redraw();
		}

		protected override void Form_Closing()
		{
			IsVisible = false;

			if (TextBox != null)
			{
				TextBox.Dispose();
				TextBox = null;
			}

			// After this, RestoreLocationAndSize returns at once.
			_parent = null;

			base.Form_Closing();
		}

		#endregion

		#region Public methods

		public void RestoreLocationAndSize()
		{
			if (_parent == null)
			{
				return;
			}

			FormBorderStyle = FormBorderStyle.Sizable;
			// Example: a parent at x 0, 1024 wide, on a 1920-wide working area gives x 1024 and
			// width 896; less than 500 left still gives 500.
			Location = new Point(_parent.Location.X + _parent.Width, _parent.Location.Y);
			Size = new Size(Math.Max(500, Screen.FromControl(this).WorkingArea.Width - _parent.Width), _parent.Height);

			Redraw();

			InvokeBringToFront(this);
		}

		#endregion

		#region Private methods

		private void Redraw()
		{
			TextBox?.Redraw(0, 0, PanelBody.Size);
		}

		#endregion
	}
}
