using System.Collections.Generic;
using System.Windows.Forms;
using MiriRio;

namespace WheelchairBuilder
{
	/// <summary>
	/// One button per user level; pressing one puts its number in the holder passed in and ends the
	/// form with OK (the caller sets Program.UserLevel). A lower number shows and edits more: an
	/// entry is visible when Program.UserLevel &lt;= its view level. Normal mode is 5, advanced 4
	/// (PrivateSettings.StartInAdvancedMode), the expert modes 3 to 1. The level in use is green.
	/// </summary>
	[ClassName("UserLevelForm")]
	public class UserLevelForm : LorvatixTitlesSubForm
	{
		public UserLevelForm(Form parent, DialogResults.Generic<ushort> userLevel)
			: base(parent, true, new List<string> { TranslationKeys.Requests_SelectUserLevel.Translate() }, true, TranslationKeys.ToolTips_Close, false, Fonts.MinimumWidth)
		{
			Add(TranslationKeys.UserLevels_NormalMode, 5, userLevel);
			Add(TranslationKeys.UserLevels_AdvancedMode, 4, userLevel);
			Add(TranslationKeys.UserLevels_ExpertMode1, 3, userLevel);
			Add(TranslationKeys.UserLevels_ExpertMode2, 2, userLevel);
			Add(TranslationKeys.UserLevels_ExpertMode3, 1, userLevel);
		}

		private void Add(TranslationKeys name, ushort level, DialogResults.Generic<ushort> userLevel)
		{
			var button = AddButton(new TranslationObject(name), () =>
			{
				userLevel.Value = level;

				CloseByUser(DialogResult.OK);
			});

			if (Program.UserLevel == level)
			{
				button.BackColor = LorvatixColors.Green;
			}
		}
	}
}
