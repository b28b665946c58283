#region Using

using System;
using System.Drawing;
using System.Windows.Forms;

#endregion

namespace MiriRio
{
	/// <summary>
	/// Base of the dialogs: a borderless window with a bar along the top, holding the close
	/// button when there is one, and the body panel under it. Derived forms add their controls to
	/// the body and then size it with SetMenuPanelSize.
	/// </summary>
	[ClassName("LorvatixSubForm")]
	public class LorvatixSubForm : AbstractForm
	{
		#region Private fields

		private readonly Form _parent;
		private readonly bool _centerParent;
		private readonly bool _closeConfirmation;
		private readonly LorvatixPanel _panelMenu;
		private readonly LorvatixPictureBox _pictureBoxClose;
		private bool _manuallyClosed;

		#endregion

		#region Properties

		/// <summary>
		/// Runs when the form closes; the argument tells whether the user closed it (close button,
		/// Escape or a dialog button) rather than the code.
		/// </summary>
		public Action<bool> OnClosingAction { get; set; }

		private int BarHeight => 24;

		#endregion

		#region Constructors

		/// <param name="parent">Form to centre on, and owner of the thread the form runs on.</param>
		/// <param name="centerParent">Centres the form on the parent; otherwise on the screen.</param>
		/// <param name="close">Shows the close button, which cancels the form.</param>
		/// <param name="closeToolTip">Tooltip of the close button.</param>
		/// <param name="closeConfirmation">Asks the user to confirm before the close button closes the form.</param>
		/// <param name="minimumWidth">The body is never narrower than this.</param>
		public LorvatixSubForm(Form parent, bool centerParent, bool close, TranslationKeys closeToolTip, bool closeConfirmation, int minimumWidth)
		{
			SuspendLayout();

			_parent = parent;
			_centerParent = centerParent;
			_closeConfirmation = closeConfirmation;

			MinimumWidth = Math.Max(MinimumWidth, minimumWidth);

			FormBorderStyle = FormBorderStyle.None;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.Manual;
			Text = EnvironmentHandler.ApplicationName;
			Padding = new Padding(1);
			BackColor = LorvatixColors.DefaultForeColor;

			_panelMenu = new LorvatixPanel
			{
				BackColor = LorvatixColors.DefaultForeColor,
				BorderStyle = BorderStyle.None,
				Location = new Point(1, 1),
				Size = new Size(MinimumWidth, BarHeight)
			};

			if (close)
			{
				_panelMenu.Controls.Add(_pictureBoxClose = new LorvatixPictureBox(ToolTip, "Close", new TranslationObject(TranslationKeys.Empty, closeToolTip), MinimumWidth - BarHeight, 0, BarHeight, BarHeight, true, false)
				{
					BackgroundImage = Bitmaps.Close,
					BackgroundImageLayout = ImageLayout.Zoom,
					BackColor = LorvatixColors.DefaultForeColor,
					Cursor = Cursors.Hand,
					ClickAction = CloseClick
				});
			}

			PanelBody.Location = new Point(1, _panelMenu.Bottom);
			PanelBody.Size = new Size(MinimumWidth, Space);

			Controls.Add(_panelMenu);
			Controls.Add(PanelBody);

			SetMenuPanelSize(MinimumWidth, Space);

			Load += (sender, e) => CenterForm();
			Shown += (sender, e) => Form_Shown();
			KeyDown += (sender, e) => Form_KeyDown(e);
			FormClosing += (sender, e) => Form_Closing();

			ResumeLayout(false);
		}

		#endregion

		#region Protected methods

		/// <summary>
		/// Sizes the body to hold the given width and height, but never narrower than the minimum
		/// width, and the window around it.
		/// </summary>
		protected void SetMenuPanelSize(int width, int height)
		{
			width = Math.Max(width, MinimumWidth);

			PanelBody.Size = new Size(width, height);
			_panelMenu.Width = width;

			if (_pictureBoxClose != null)
			{
				_pictureBoxClose.Left = width - _pictureBoxClose.Width;
			}

			ClientSize = new Size(width + 2, PanelBody.Bottom + 1);
		}

		protected virtual void Form_Shown()
		{
		}

		protected virtual void Form_Closing()
		{
			OnClosingAction.Execute(_manuallyClosed);
			OnClosingAction = null;

			ToolTip.RemoveAll();
		}

		/// <summary>
		/// The close button: cancels the form, after confirmation where the form asks for it.
		/// </summary>
		protected virtual void OnCloseClick()
		{
			if (_closeConfirmation && !ShowConfirmation(new System.Collections.Generic.List<string> { TranslationKeys.General_Cancel.Translate() + "?" }))
			{
				return;
			}

			CloseByUser(DialogResult.Cancel);
		}

		/// <summary>
		/// Escape does what the close button does, where there is one.
		/// </summary>
		protected virtual void Form_KeyDown(KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Escape && _pictureBoxClose != null)
			{
				e.Handled = true;
				OnCloseClick();
			}
		}

		/// <summary>
		/// Ends the form with the result, as the user's doing (see OnClosingAction).
		/// </summary>
		protected void CloseByUser(DialogResult dialogResult)
		{
			_manuallyClosed = true;

			InvokeSetDialogResult(dialogResult);

			// A form shown modelessly does not close on a dialog result.
			if (!Modal && Visible)
			{
				InvokeClose();
			}
		}

		#endregion

		#region Private methods

		private void CenterForm()
		{
			var area = _centerParent && _parent != null && !_parent.IsDisposed ? _parent.Bounds : Screen.FromPoint(Cursor.Position).WorkingArea;

			Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
		}

		private void CloseClick()
		{
			OnCloseClick();
		}

		#endregion
	}
}
