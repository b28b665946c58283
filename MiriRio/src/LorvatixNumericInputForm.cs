#region Using

using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

#endregion

namespace MiriRio
{
	/// <summary>
	/// Asks for a whole number between a minimum and a maximum; OK refuses one outside them.
	/// Where the ignore option is offered, its button gives the ignore value
	/// (ConfigurationFileEntry.IgnoreValue) whatever the range.
	/// </summary>
	[ClassName("LorvatixNumericInputForm")]
	public class LorvatixNumericInputForm : AbstractInputForm
	{
		#region Private fields

		private readonly long _minimum;
		private readonly long _maximum;
		private readonly bool _ignore;

		#endregion

		#region Constructors

		/// <summary>
		/// Any number (not negative unless signed).
		/// </summary>
		public LorvatixNumericInputForm(Form parent, List<string> titles, DialogResults.Generic<long> input, bool close, bool ignore = false, bool signed = false, bool centerParent = false)
			: this(parent, centerParent, titles, input, close, signed ? long.MinValue : 0, long.MaxValue, ignore, signed)
		{
		}

		public LorvatixNumericInputForm(Form parent, List<TranslationKeys> titles, DialogResults.Generic<long> input, bool close, bool ignore = false, bool signed = false, bool centerParent = false)
			: this(parent, titles.Select(t => t.Translate()).ToList(), input, close, ignore, signed, centerParent)
		{
		}

		public LorvatixNumericInputForm(Form parent, string title, DialogResults.Generic<long> input, long minimum, long maximum, bool ignore = false, bool signed = false)
			: this(parent, true, new List<string> { title, string.Format("{0} - {1}", minimum, maximum) }, input, true, minimum, maximum, ignore, signed)
		{
		}

		public LorvatixNumericInputForm(Form parent, TranslationKeys title, DialogResults.Generic<long> input, long minimum, long maximum, bool ignore = false, bool signed = false)
			: this(parent, title.Translate(), input, minimum, maximum, ignore, signed)
		{
		}

		private LorvatixNumericInputForm(Form parent, bool centerParent, List<string> titles, DialogResults.Generic<long> input, bool close, long minimum, long maximum, bool ignore, bool signed)
			: base(parent, centerParent, titles, input, close, signed, ignore ? TranslationKeys.ToolTips_InputIgnore : TranslationKeys.Empty)
		{
			_minimum = minimum;
			_maximum = maximum;
			_ignore = ignore;
		}

		#endregion

		#region Protected methods

		protected override bool IsValid(string input, out long value)
		{
			return long.TryParse(input, out value) && (value >= _minimum && value <= _maximum || _ignore && value == ConfigurationFileEntry.IgnoreValue.Key);
		}

		/// <summary>
		/// The ignore button: accepts the ignore value.
		/// </summary>
		protected override void ButtonExtraAction()
		{
			Input = ConfigurationFileEntry.IgnoreValue.Key.ToString();

			Accept();
		}

		#endregion
	}
}
