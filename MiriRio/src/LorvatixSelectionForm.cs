#region Using

using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

#endregion

namespace MiriRio
{
	/// <summary>
	/// One button per choice; pressing one writes its key to the holder passed in and ends the form
	/// with OK. The choice the holder starts with is shown green.
	/// </summary>
	[ClassName("LorvatixSelectionForm")]
	public class LorvatixSelectionForm : LorvatixTitlesSubForm
	{
		#region Constructors

		/// <param name="choices">Text of each choice, and whether it is a recommended one (shown green).</param>
		public LorvatixSelectionForm(Form parent, TranslationKeys title, DialogResults.Generic<string> result, List<KeyValuePair<string, bool>> choices, bool close = true, bool centerParent = true)
			: this(parent, title, result, choices.Select(c => new KeyValuePair<string, string>(c.Key, c.Key)).ToList(), close, centerParent, choices.Where(c => c.Value).Select(c => c.Key).ToList())
		{
		}

		/// <param name="choices">Key written to the result, and the text shown for it.</param>
		public LorvatixSelectionForm(Form parent, TranslationKeys title, DialogResults.Generic<string> result, List<KeyValuePair<string, string>> choices, bool close = true, bool centerParent = true)
			: this(parent, title, result, choices, close, centerParent, new List<string> { result.Value })
		{
		}

		private LorvatixSelectionForm(Form parent, TranslationKeys title, DialogResults.Generic<string> result, List<KeyValuePair<string, string>> choices, bool close, bool centerParent, List<string> green)
			: base(parent, centerParent, new List<string> { title.Translate() }, close, TranslationKeys.ToolTips_Close, false, Fonts.MinimumWidth)
		{
			foreach (var choice in choices)
			{
				var key = choice.Key;
				var button = AddButton(new TranslationObject(choice.Value), () =>
				{
					result.Value = key;

					CloseByUser(DialogResult.OK);
				});

				if (green.Contains(key))
				{
					button.BackColor = LorvatixColors.Green;
				}
			}
		}

		#endregion
	}
}
