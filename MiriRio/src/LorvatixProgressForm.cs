/*
 * A progress dialog that draws its bar from three nested panels: a red track, a green fill whose
 * width follows Progress over Total, and a white panel anchored inside the green one. Progress is
 * set directly or by a thread-pool timer that adds one per tick, wrapping to zero when Loop is set
 * and otherwise holding at Total. Total starts as the red panel's pixel width, so by default one
 * unit equals one pixel. Closing stops the timer and disposes the panels, after which
 * UpdateProgress returns early.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

#endregion

namespace MiriRio
{
	[ClassName("LorvatixProgressForm")]
	public class LorvatixProgressForm : LorvatixTitlesSubForm
	{
		#region Private fields

		private LorvatixPanel _panelRed;
		private LorvatixPanel _panelGreen;
		private LorvatixPanel _panelWhite;
		private System.Threading.Timer _timer;
		private int _progress;
		private int _total;

		#endregion

		#region Public properties

		/// <summary>
		/// When true, going past Total wraps Progress to zero instead of holding at Total.
		/// </summary>
		public bool Loop { get; set; }

		/// <summary>
		/// The first title line, which programming steps rewrite as they go.
		/// </summary>
		public LorvatixLabel Title => Titles.FirstOrDefault();

		/// <summary>
		/// True from the form's display until its panels are released in Form_Closing; progress
		/// arriving outside that time is dropped by the callers.
		/// </summary>
		public bool Initialized => IsHandleCreated && !Disposing && !IsDisposed && _panelRed != null;

		public int Progress
		{
			get => _progress;
            set
			{
				// Example: with Total 300, setting 301 gives 0 when Loop is set and 300 otherwise.
				if(value > _total)
				{
					value = Loop ? 0 : _total;
				}

				// Only a changed value redraws the bar.
				if (_progress != value)
				{
					_progress = value;

					UpdateProgress(_progress, _total);
				}
			}
		}

		public int Total
		{
			get => _total;
            set
			{
				if(_total != value)
				{
					_total = value;

					UpdateProgress(_progress, _total);
				}
			}
		}

		#endregion

		#region Constructors

		#region LorvatixProgressForm(TranslationKeys key)

		public LorvatixProgressForm(Form parent, bool centerParent, TranslationKeys key, bool close, TranslationKeys closeToolTip = TranslationKeys.ToolTips_Close, bool closeConfirmation = false)
			: this(parent, centerParent, new List<string> { key.Translate() }, close, closeToolTip, closeConfirmation)
		{
		}

		#endregion

		#region LorvatixProgressForm(string title)

		public LorvatixProgressForm(Form parent, bool centerParent, string title, bool close, TranslationKeys closeToolTip = TranslationKeys.ToolTips_Close, bool closeConfirmation = false)
			: this(parent, centerParent, new List<string> { title }, close, closeToolTip, closeConfirmation)
		{
		}

		#endregion

		#region LorvatixProgressForm(List<TranslationKeys> keys)

		public LorvatixProgressForm(Form parent, bool centerParent, List<TranslationKeys> keys, bool close, TranslationKeys closeToolTip = TranslationKeys.ToolTips_Close, bool closeConfirmation = false)
			: this(parent, centerParent, keys.Select(k => k.Translate()).ToList(), close, closeToolTip, closeConfirmation)
		{
		}

		#endregion

		#region LorvatixProgressForm(List<string> titles)

		public LorvatixProgressForm(Form parent, bool centerParent, List<string> titles, bool close, TranslationKeys closeToolTip = TranslationKeys.ToolTips_Close, bool closeConfirmation = false)
			: base(parent, centerParent, titles, close, closeToolTip, closeConfirmation, Fonts.MinimumWidth, 2, null, null)
		{
			AddControl
			(
				_panelRed = new LorvatixPanel()
				{
					BackColor = LorvatixColors.Red,
					BorderStyle = BorderStyle.None,
					Cursor = Cursors.Default,
					Location = new System.Drawing.Point(Space, Offset),
					Size = new System.Drawing.Size(PanelBody.Width - 2 * Space, 2 * Fonts.Bold.Height)
				}
			);

			_panelRed.Controls.Add
			(
				_panelGreen = new LorvatixPanel()
				{
					BackColor = LorvatixColors.Green,
					BorderStyle = BorderStyle.None,
					Cursor = Cursors.Default,
					Location = new System.Drawing.Point(0, 0),
					Size = new System.Drawing.Size(Space, _panelRed.Height),
					Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom)
				}
			);

			_panelGreen.Controls.Add
			(
				_panelWhite = new LorvatixPanel()
				{
					BackColor = LorvatixColors.DefaultBackColor,
					BorderStyle = BorderStyle.None,
					Cursor = Cursors.Default,
					Location = new System.Drawing.Point(0, 0),
					Size = new System.Drawing.Size(Space, _panelRed.Height),
					Anchor = (AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom)
				}
			);

			// The default total is the track's width in pixels.
			_total = _panelRed.Width;

			SetMenuPanelSize(_panelRed.Width + 2 * Space, _panelRed.Bottom + Space);
		}

		#endregion

		#endregion

		#region Protected methods

		protected override void Form_Closing()
		{
			StopProgress();

			_panelWhite.Dispose();
			_panelWhite = null;

			_panelGreen.Controls.Clear();
			_panelGreen.Dispose();
			_panelGreen = null;

			_panelRed.Controls.Clear();
			_panelRed.Dispose();
			_panelRed = null;

			base.Form_Closing();
		}

		protected void UpdateProgress(int progress, int total)
		{
			_progress = progress;
			_total = total;

			// Locals keep the checked panels in use even if Form_Closing nulls the fields
			// meanwhile, as the timer calls this off the UI thread.
			LorvatixPanel panelRed = _panelRed;
			LorvatixPanel panelGreen = _panelGreen;

			// The <= 0 check on total prevents a division by zero below.
			if (Disposing || IsDisposed || panelRed == null || panelGreen == null || _total <= 0)
			{
				return;
			}

			// Example: a 400-pixel track with progress 150 of 300 gives a 200-pixel green fill.
			InvokeSetWidth(panelGreen, (panelRed.Width * _progress) / _total);
		}

		public void StartProgress(int interval)
		{
			StopProgress();

			// The timer is created stopped and then started; its callback runs on a thread-pool
			// thread, which is why the width is set through InvokeSetWidth.
			_timer = new System.Threading.Timer(o => { Progress += 1; }, null, Timeout.Infinite, Timeout.Infinite);
			_timer.Change(interval, interval);
		}

        public void StopProgress()
		{
			if(_timer != null)
			{
				// The timer is stopped before disposal, and nulling the field lets StopProgress be
				// called again safely.
				_timer.Change(Timeout.Infinite, Timeout.Infinite);
				_timer.Dispose();
				_timer = null;
			}
		}

		/// <summary>
		/// Adds a line to the log of the programming run shown by this form.
		/// </summary>
		public void AddLog(string text)
		{
			LogHandler.Log("{0}", text);
		}

		public void AddLog<T>(string format, T[] arguments)
		{
			// Cast to object lets value-type arrays such as int[] reach string.Format as separate
			// arguments.
			AddLog(string.Format(format, arguments.Cast<object>().ToArray()));
		}

		public void RestartProgress(int interval)
		{
			StopProgress();
			// Resets to zero before restarting; if already zero, the setter does not redraw.
			Progress = 0;
			StartProgress(interval);
		}

		#endregion
	}
}
