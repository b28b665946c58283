#region Using

using System.Collections.Generic;
using System.Windows.Forms;

#endregion

namespace MiriRio
{
	/// <summary>
	/// Lines of text with one button, ending the form with OK.
	/// </summary>
	[ClassName("LorvatixMessageForm")]
	public class LorvatixMessageForm : LorvatixDialogResultForm
	{
		public LorvatixMessageForm(Form parent, bool close, List<string> texts, TranslationKeys button, TranslationKeys buttonToolTip)
			: base(parent, close, texts, button, buttonToolTip)
		{
		}
	}
}
