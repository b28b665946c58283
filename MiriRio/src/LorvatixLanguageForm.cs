#region Using

using System.Collections.Generic;
using System.Windows.Forms;

#endregion

namespace MiriRio
{
	/// <summary>
	/// One button per language; pressing one makes it the interface language, saves the user
	/// interface settings and ends the form with OK. The caller then raises the language-changed
	/// event (EnvironmentHandler.TriggerLanguageChangedEvent).
	/// </summary>
	[ClassName("LorvatixLanguageForm")]
	public class LorvatixLanguageForm : LorvatixTitlesSubForm
	{
		#region Constructors

		/// <param name="languages">Name shown for each language, in that language.</param>
		public LorvatixLanguageForm(Form parent, List<KeyValuePair<string, Cultures>> languages)
			: base(parent, true, new List<string> { TranslationKeys.ToolTips_ChangeLanguage.Translate() }, true, TranslationKeys.ToolTips_Close, false, Fonts.MinimumWidth)
		{
			foreach (var language in languages)
			{
				var culture = language.Value;
				var button = AddButton(new TranslationObject(language.Key), () =>
				{
					EnvironmentHandler.UserInterfaceSettings.Language = culture;
					EnvironmentHandler.UserInterfaceSettings.Save();

					CloseByUser(DialogResult.OK);
				});

				if (culture == EnvironmentHandler.UserInterfaceSettings.Language)
				{
					button.BackColor = LorvatixColors.Green;
				}
			}
		}

		#endregion
	}
}
