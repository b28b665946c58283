#region Using

using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

#endregion

namespace MiriRio
{
	/// <summary>
	/// Lists the manuals in the Documents folder, and any extra files the caller passes; pressing
	/// one opens it with the program the system links to its type, and ends the form with OK.
	/// </summary>
	[ClassName("ManualForm")]
	public class ManualForm : LorvatixTitlesSubForm
	{
		#region Constructors

		/// <param name="extraFiles">Files listed after the manuals; may be null.</param>
		public ManualForm(Form parent, List<string> extraFiles)
			: base(parent, true, new List<string> { TranslationKeys.ToolTips_OpenManual.Translate() }, true, TranslationKeys.ToolTips_Close, false, Fonts.MinimumWidth)
		{
			var files = EnvironmentHandler.DocumentsDirectory.DirExists() ? EnvironmentHandler.DocumentsDirectory.DirGetFiles(false) : new List<string>();

			if (extraFiles != null)
			{
				files.AddRange(extraFiles);
			}

			foreach (var file in files.OrderBy(f => f.FileGetName(true)))
			{
				var path = file;

				AddButton(new TranslationObject(path.FileGetName(true), path), () =>
				{
					LogHandler.Log("Opening {0}", path);

					path.FileOpen();

					CloseByUser(DialogResult.OK);
				});
			}

			if (ButtonCount == 0)
			{
				AddButton(new TranslationObject(TranslationKeys.Messages_FilesNotFound), () => { }, false);
			}
		}

		#endregion
	}
}
