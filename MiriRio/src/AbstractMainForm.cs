#region Using

using System;
using System.Drawing;
using System.Windows.Forms;

#endregion

namespace MiriRio
{
	/// <summary>
	/// Base of the application windows: a menu bar of picture buttons along the top, with the
	/// application bitmap at its right end, and the body panel filling the rest. The form's own
	/// Load, Shown, ResizeEnd and FormClosing events call the virtual Form_* methods.
	/// </summary>
	[ClassName("AbstractMainForm")]
	public abstract class AbstractMainForm : AbstractForm
	{
		#region Private fields

		private readonly LorvatixPanel _panelMenu;
		private readonly LorvatixPictureBox _pictureBoxApplication;
		private int _menuButtonsRight;
		private Size _lastSize;
		private FormWindowState _lastWindowState;

		#endregion

		#region Constructors

		protected AbstractMainForm(Size size, Bitmap application, Icon icon)
		{
			SuspendLayout();

			Icon = icon;
			Text = EnvironmentHandler.ApplicationName;
			StartPosition = FormStartPosition.CenterScreen;
			FormBorderStyle = FormBorderStyle.Sizable;
			ClientSize = size;
			MinimumSize = new Size(Math.Min(size.Width, 500), Math.Min(size.Height, 250));

			_panelMenu = new LorvatixPanel
			{
				BackColor = LorvatixColors.DefaultForeColor,
				BorderStyle = BorderStyle.None,
				Dock = DockStyle.Top,
				Height = MenuButtonSize + 2 * MenuButtonMargin
			};

			// The application bitmap keeps to the right end of the bar whatever the width.
			_panelMenu.Controls.Add(_pictureBoxApplication = new LorvatixPictureBox(ToolTip, "Application", new TranslationObject(EnvironmentHandler.ApplicationName), 0, MenuButtonMargin, application != null ? application.Width * MenuButtonSize / Math.Max(1, application.Height) : 0, MenuButtonSize, false, false)
			{
				BackgroundImage = application,
				BackgroundImageLayout = ImageLayout.Zoom,
				BackColor = LorvatixColors.DefaultForeColor,
				Anchor = AnchorStyles.Top | AnchorStyles.Right
			});
			_pictureBoxApplication.Left = _panelMenu.Width - _pictureBoxApplication.Width - MenuButtonMargin;

			PanelBody.Dock = DockStyle.Fill;

			// The body is added first, so docking fills what the menu bar leaves.
			Controls.Add(PanelBody);
			Controls.Add(_panelMenu);

			_menuButtonsRight = MenuButtonMargin;

			Load += (sender, e) => Form_Load();
			Shown += (sender, e) => Form_Shown();
			// Moving the window ends with ResizeEnd too, and maximizing raises none: the form
			// reports a new size in both cases, and only a new size.
			ResizeEnd += (sender, e) => OnNewSize();
			Resize += (sender, e) =>
			{
				if (WindowState != _lastWindowState && WindowState != FormWindowState.Minimized)
				{
					OnNewSize();
				}
			};
			FormClosing += (sender, e) => Form_Closing();

			// Laid out now, so that the body has its size when the window defines its contents.
			ResumeLayout(true);

			_lastSize = Size;
			_lastWindowState = WindowState;
		}

		#endregion

		#region Properties

		private int MenuButtonSize => 32;

		private int MenuButtonMargin => 4;

		#endregion

		#region Protected methods

		protected virtual void Form_Load()
		{
		}

		protected virtual void Form_Shown()
		{
		}

		protected virtual void Form_ResizeEnd()
		{
		}

		protected virtual void Form_Closing()
		{
			ToolTip.RemoveAll();
		}

		/// <summary>
		/// Adds a picture button to the menu bar, to the right of the ones added before.
		/// </summary>
		protected void AddMenuButton(string name, Bitmap bitmap, TranslationKeys toolTip, Action action)
		{
			var button = new LorvatixPictureBox(ToolTip, name, new TranslationObject(TranslationKeys.Empty, toolTip), _menuButtonsRight, MenuButtonMargin, MenuButtonSize, MenuButtonSize, true, false)
			{
				BackgroundImage = bitmap,
				BackgroundImageLayout = ImageLayout.Zoom,
				BackColor = LorvatixColors.DefaultForeColor,
				Cursor = Cursors.Hand,
				ClickAction = action
			};

			_menuButtonsRight = button.Right + MenuButtonMargin;

			_panelMenu.Controls.Add(button);
		}

		#endregion

		#region Private methods

		private void OnNewSize()
		{
			_lastWindowState = WindowState;

			if (Size == _lastSize)
			{
				return;
			}

			_lastSize = Size;

			Form_ResizeEnd();
		}

		#endregion
	}
}
