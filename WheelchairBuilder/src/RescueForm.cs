using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MiriRio;

namespace WheelchairBuilder
{
	/// <summary>
	/// Asks what to rescue: the master, or a node of one of the node types of SettingsGlobal.xml
	/// (actuators made before 2012 have their own firmware, so they get a button of their own).
	/// Pressing one fills the holder passed in with the node type id (0 for the master) and the
	/// name shown, and ends the form with OK; the main form then runs RescueMaster_Ics3_ButtonClick,
	/// RescueMaster_Ics4_ButtonClick (master, by connection) or RescueNode_ButtonClick.
	/// </summary>
	[ClassName("RescueForm")]
	public class RescueForm : LorvatixTitlesSubForm
	{
		private const string Prior2012 = "prior 2012";

		public RescueForm(Form parent, DialogResults.Generic<uint, string> rescue)
			: base(parent, true, new List<string> { TranslationKeys.Requests_SelectMasterOrNodeToRescue.Translate() }, true, TranslationKeys.ToolTips_Close, false, Fonts.MinimumWidth)
		{
			Add(0, TranslationKeys.Master.Translate(), rescue);

			foreach (var nodeType in EnvironmentHandler.GlobalSettings.NodeTypes.Where(n => n.Id != NodeTypeIds.MASTER))
			{
				Add(nodeType.Id, nodeType.Name, rescue);

				if (nodeType.Id == NodeTypeIds.ACTUATOR)
				{
					Add(nodeType.Id, string.Format("{0} {1}", nodeType.Name, Prior2012), rescue);
				}
			}
		}

		private void Add(uint nodeTypeId, string name, DialogResults.Generic<uint, string> rescue)
		{
			AddButton(new TranslationObject(name), () =>
			{
				rescue.Value1 = nodeTypeId;
				rescue.Value2 = name;

				CloseByUser(DialogResult.OK);
			});
		}
	}
}
