#region Using

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

#endregion

namespace MiriRio
{
	/// <summary>
	/// Sub form that shows one or more lines of title at the top of its body. Offset is set to
	/// just below them, where a derived form places its own controls.
	/// </summary>
	[ClassName("LorvatixTitlesSubForm")]
	public class LorvatixTitlesSubForm : LorvatixSubForm
	{
		#region Properties

		protected List<LorvatixLabel> Titles { get; private set; }

		#endregion

		#region Private fields

		private readonly List<LorvatixButton> _buttons = new List<LorvatixButton>();

		#endregion

		#region Constructors

		/// <param name="titles">One label per line; the body is widened to fit the longest.</param>
		/// <param name="lineSpace">Pixels between two title lines.</param>
		/// <param name="titleFont">Font of the titles; null gives Fonts.Bold.</param>
		/// <param name="titleColor">Colour of the titles; null gives the default colour.</param>
		public LorvatixTitlesSubForm(Form parent, bool centerParent, List<string> titles, bool close, TranslationKeys closeToolTip, bool closeConfirmation, int minimumWidth, int lineSpace = 2, LorvatixFont titleFont = null, Color? titleColor = null)
			: base(parent, centerParent, close, closeToolTip, closeConfirmation, minimumWidth)
		{
			titleFont = titleFont ?? Fonts.Bold;

			var widest = titles.Select(t => TextRenderer.MeasureText(t ?? string.Empty, titleFont.Font).Width + 10).DefaultIfEmpty(0).Max();

			SetMenuPanelSize(widest + 2 * Space, Space);

			Titles = new List<LorvatixLabel>();

			var y = Space;

			foreach (var title in titles)
			{
				var label = new LorvatixLabel(ToolTip, Space, y, PanelBody.Width - 2 * Space, titleFont, new TranslationObject(title ?? string.Empty))
				{
					ForeColor = titleColor ?? LorvatixColors.DefaultForeColor
				};

				AddControl(label);
				Titles.Add(label);

				y = label.Bottom + lineSpace;
			}

			Offset = Titles.Count > 0 ? Titles.Last().Bottom + Space : Space;

			SetMenuPanelSize(PanelBody.Width, Offset);
		}

		#endregion

		#region Protected methods

		/// <summary>
		/// How many buttons AddButton has added.
		/// </summary>
		protected int ButtonCount
		{
			get { return _buttons.Count; }
		}

		/// <summary>
		/// Adds a button across the body at Offset, moves Offset below it and sizes the body to
		/// hold it; the form disposes it when it closes.
		/// </summary>
		protected LorvatixButton AddButton(TranslationObject translation, Action action, bool enabled = true)
		{
			var button = new LorvatixButton(ToolTip, Space, Offset, PanelBody.Width - 2 * Space, Fonts.ButtonRegular, translation, args => action(), enabled, false);

			AddControl(button);
			_buttons.Add(button);

			Offset = button.Bottom + Space;

			SetMenuPanelSize(PanelBody.Width, Offset);

			return button;
		}

		protected override void Form_Closing()
		{
			foreach (var title in Titles)
			{
				title.Dispose();
			}

			Titles.Clear();

			_buttons.ForEach(b => b.Dispose());
			_buttons.Clear();

			base.Form_Closing();
		}

		#endregion
	}
}
