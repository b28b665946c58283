/*
 * Shows a dialog that lets the user pick a function node for a wheelchair node, and writes the
 * choice into a shared WheelchairFunctionAndNode when OK is confirmed. The constructor adds header
 * labels and then builds one of two layouts. One layout has a function group plus a node group
 * built from the node's compatible nodes. The other has a single node group for one function,
 * looked up by id in the loaded configuration. Check box callbacks update the selected function,
 * node and index fields and enable the OK button, which ButtonOkClick and the Enter key both
 * require before copying those fields out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MiriRio;

namespace WheelchairBuilder
{
	[ClassName("FunctionNodeForm")]
	public class FunctionNodeForm : LorvatixSubForm
	{
		private LorvatixCheckBoxGroup _nodeCheckBoxGroup;
		private LorvatixButton _updateButton;

		private readonly WheelchairNode _originalNode;

		/// <summary>
		/// Holds -1 for no node and 0 for the controller-none entry; otherwise it holds the chosen
		/// node's Index.
		/// </summary>
		private int _selectedFunctionNodeIndex = -1;
		/// <summary>
		/// Each entry pairs a function with its nodes that are compatible with the original node.
		/// </summary>
		private readonly List<KeyValuePair<WheelchairFunction, List<WheelchairFunctionNode>>> _compatibleNodes;
		private KeyValuePair<WheelchairFunction, List<WheelchairFunctionNode>> _selectedCompatibleNode;
		private readonly WheelchairFunctionAndNode _wheelchairFunctionAndNode;
		private WheelchairFunction _selectedFunction;
		private WheelchairFunctionNode _selectedFunctionNode;
		/// <summary>
		/// Identifies the first select when nothing selected.
		/// </summary>
		private bool _selectFirstWhenNothingSelected;

		/// <summary>
		/// Constructor.
		/// </summary>
		public FunctionNodeForm(Form parent, WheelchairFunctionAndNode wheelchairFunctionAndNode, WheelchairNode node, uint functionId, uint functionNodeIndex, bool changeFunctionAndNode)
			: base(parent, true, true, TranslationKeys.FunctionNode, false, 300)
		{
			// ButtonOkClick writes the result into this caller-supplied object; the caller reads
			// it after an OK dialog result.
			_wheelchairFunctionAndNode = wheelchairFunctionAndNode;
			_originalNode = node;
			_compatibleNodes = _originalNode.CompatibleNodes;

			LorvatixLabel changeLbl = new LorvatixLabel(ToolTip, Space, Space, 0, Fonts.Bold, (changeFunctionAndNode ? TranslationKeys.ChangeCompatibleFunctionAndNode : TranslationKeys.ChangeCompatibleNode).ToObject(),	null);
			AddControl(changeLbl);

			LorvatixLabel systemLbl = new LorvatixLabel(ToolTip, Space, changeLbl.Bottom + Space, 0, Fonts.Regular, new TranslationObject(string.Format("{0}: {1}", TranslationKeys.System.Translate(), _originalNode.SystemId)),	null);
			AddControl(systemLbl);

			LorvatixLabel serialLbl = new LorvatixLabel(ToolTip, Space, systemLbl.Bottom + 2, 0, Fonts.Regular, new TranslationObject(string.Format("{0}: {1}", TranslationKeys.Labels_SerialNumber.Translate(), _originalNode.SerialNumber)), null);
			AddControl(serialLbl);

			if (changeFunctionAndNode)
			{
				// The node type is passed so each node label can show the name of the item whose
				// ItemNr matches the node's ItemNumber.
				HandleFunctionAndNodeUi(EnvironmentHandler.GlobalSettings.GetNodeType(_originalNode.NodeTypeId), functionId, functionNodeIndex, serialLbl.Bottom);
			}
			else
			{
				HandleNodeUi(functionId, serialLbl.Bottom);
			}
		}

		/// <summary>
		/// Handles the function and node UI.
		/// </summary>
		private void HandleFunctionAndNodeUi(NodeType nodeType, uint functionId, uint functionNodeIndex, int yOffset)
		{
			// An empty list is only logged, and the function and node groups are still built with
			// no entries.
			if (_compatibleNodes.IsNullOrEmpty())
			{
				LogHandler.Log("No compatible nodes");
			}

			int longestNode = 0;
			// Seeded with an empty string so that the First() call on the longest name always has
			// an element, even when there are no nodes.
			List<string> nameList = new List<string> { string.Empty };
			List<LorvatixCheckBox> functionCheckBoxes = new List<LorvatixCheckBox>();

			int compatibleNodesIndex = 0;

			for (int i = 0; i < _compatibleNodes.Count; i++)
			{
				KeyValuePair<WheelchairFunction, List<WheelchairFunctionNode>> compatibleNode = _compatibleNodes[i];

				// Tracks the largest node count of any function, which decides how many
				// placeholder boxes the node group is first sized with.
				longestNode = Math.Max(longestNode, compatibleNode.Value.Count);

				// Produces labels in the form "Index: Label (ItemNumber) ItemName", which is the
				// same format the node boxes use later.
				nameList.AddRange(compatibleNode.Value.Select(functionNode => string.Format("{0}: {1} ({2}) {3}", functionNode.Index, functionNode.Label, functionNode.ItemNumber, nodeType.Items.First(item => item.ItemNr.Equals(functionNode.ItemNumber)).Name)));

				LorvatixCheckBox functionCheckBox = new LorvatixCheckBox(ToolTip, 0, 0, Fonts.Regular, new TranslationObject(compatibleNode.Key.Label), false, true, true);
				functionCheckBoxes.Add(functionCheckBox);

				// Checking a function rebuilds the node group from that function's nodes and
				// resets the node selection to null with index 0 until a node is checked.
				functionCheckBox.CheckedAction = () =>
				{
					_selectedCompatibleNode = compatibleNode;
					_selectedFunction = compatibleNode.Key;
					_selectedFunctionNode = null;
					_selectedFunctionNodeIndex = 0;

					List<LorvatixCheckBox> checkBoxes = new List<LorvatixCheckBox>();

					for (int cbIndex = 0; cbIndex < _selectedCompatibleNode.Value.Count; cbIndex++)
					{
						WheelchairFunctionNode functionNode = _selectedCompatibleNode.Value[cbIndex];
						LorvatixCheckBox checkBox = new LorvatixCheckBox(ToolTip, 0, 0, Fonts.Regular, new TranslationObject(string.Format("{0}: {1} ({2}) {3}", functionNode.Index, functionNode.Label, functionNode.ItemNumber,
							nodeType.Items.First(item => item.ItemNr.Equals(functionNode.ItemNumber)).Name)), false, true, true);
						checkBoxes.Add(checkBox);

						checkBox.CheckedAction = () =>
						{
							_selectedFunctionNode = functionNode;
							_selectedFunctionNodeIndex = (int)(_selectedFunctionNode.Index);

							if (_updateButton != null)
							{
								_updateButton.IsEnabled = true;
							}
						};

						// Pre-checks the node whose Index equals the requested functionNodeIndex.
						// It also sets the flag so that switching to a function with no matching
						// node checks its first node instead.
						if (functionNode.Index.Equals(functionNodeIndex))
						{
							checkBox.Checked = true;
							_selectFirstWhenNothingSelected = true;

							_selectedFunctionNode = functionNode;
							_selectedFunctionNodeIndex = (int)(_selectedFunctionNode.Index);
						}
					}

					// Replaces the placeholder or previous boxes in the group with this function's
					// node boxes.
					_nodeCheckBoxGroup.UpdateCheckBoxes(checkBoxes, false, false, false, 20);

					if (_selectFirstWhenNothingSelected && !_nodeCheckBoxGroup.AnyChecked && checkBoxes.Count > 0)
					{
						checkBoxes[0].Checked = true;
					}

					if (_updateButton != null)
					{
						// OK is enabled only while some node in the group is checked.
						_updateButton.IsEnabled = _nodeCheckBoxGroup.AnyChecked;
					}
				};

				// Remembers the function whose id matches functionId. If none matches,
				// compatibleNodesIndex stays 0 and the first function is selected.
				if (compatibleNode.Key.FunctionId.Value.Equals(functionId))
				{
					compatibleNodesIndex = i;

					_selectedCompatibleNode = compatibleNode;
					_selectedFunction = compatibleNode.Key;
				}
			}

			LorvatixCheckBoxGroup functionCheckBoxGroup = new LorvatixCheckBoxGroup(ToolTip, Space, yOffset + 2 * Space, TranslationKeys.Functions, Fonts.Bold, functionCheckBoxes, false, false, false, 20);
			AddControl(functionCheckBoxGroup);

			// Picks the widest label by rendered width, breaking ties alphabetically. The
			// placeholder boxes carry this label so the group is sized wide enough for any
			// function's nodes before the real boxes replace them.
			string longestName = nameList.OrderByDescending(name => TextRenderer.MeasureText(name, Fonts.Regular.Font).Width).ThenBy(name => name).First();

			List<LorvatixCheckBox> nodeCheckBoxes = new List<LorvatixCheckBox>();

			for (int i = 0; i < longestNode; i++)
			{
				nodeCheckBoxes.Add(new LorvatixCheckBox(ToolTip, 0, 0, Fonts.Regular, new TranslationObject(longestName), false, true, true));
			}

			AddControl(_nodeCheckBoxGroup = new LorvatixCheckBoxGroup(ToolTip, Space, functionCheckBoxGroup.Bottom + 2 * Space, TranslationKeys.Nodes, Fonts.Bold, nodeCheckBoxes, false, false, false, 20));

			// The button spans the wider of the two groups, but is never narrower than
			// MinimumWidth minus the side margins.
			AddControl(_updateButton = new LorvatixButton(ToolTip, Space, _nodeCheckBoxGroup.Bottom + 2 * Space, Math.Max(MinimumWidth - 2 * Space, Math.Max(functionCheckBoxGroup.Width, _nodeCheckBoxGroup.Width)), Fonts.ButtonRegular,	TranslationKeys.Ok.ToObject(), args => ButtonOkClick(), false, false));

			SetMenuPanelSize(_updateButton.Right + Space, _updateButton.Bottom + Space);

			// Clicking the preselected function runs its CheckedAction, which fills the node
			// group; the guard skips this when there are no functions.
			if (compatibleNodesIndex < functionCheckBoxes.Count)
			{
				//Triggers the event
				functionCheckBoxes[compatibleNodesIndex].ClickEvent();
			}

			// Disabled after the initial click enabled it, so OK stays off until the user checks
			// something.
			_updateButton.IsEnabled = false;
		}

		/// <summary>
		/// Handles the node UI.
		/// </summary>
		private void HandleNodeUi(uint functionId, int yOffset)
		{
			_selectedFunctionNode = null;
			_selectedFunctionNodeIndex = -1;

			// If the function id is not in the loaded wheelchair definition, the method returns
			// with no node group or button. Enter then does nothing, because _updateButton stays
			// null.
			_selectedFunction = Program.FileHandler.ConfigurationFileIcs3.WheelchairDefinition.Functions.FirstOrDefault(f => f.FunctionId.Value.Equals(functionId));

			if (_selectedFunction == null)
			{
				return;
			}

			List<LorvatixCheckBox> nodeCheckBoxes = new List<LorvatixCheckBox>();

			// The "None" entry clears the node and uses index -1.
			LorvatixCheckBox noneCheckBox = new LorvatixCheckBox(ToolTip, 0, 0, Fonts.Regular, new TranslationObject(string.Format("-: {0}", TranslationKeys.None.Translate())), false, true, true);
			nodeCheckBoxes.Add(noneCheckBox);

			noneCheckBox.CheckedAction = () =>
			{
				_selectedFunctionNode = null;
				_selectedFunctionNodeIndex = -1;

				if (_updateButton != null)
				{
					_updateButton.IsEnabled = true;
				}
			};

			// The "Controller none" entry clears the node but uses index 0, which is how it is
			// told apart from "None".
			LorvatixCheckBox controllerNoneCheckBox = new LorvatixCheckBox(ToolTip, 0, 0, Fonts.Regular, new TranslationObject(string.Format("0: {0}", TranslationKeys.ControllerNone.Translate())), false, true,	true);
			nodeCheckBoxes.Add(controllerNoneCheckBox);

			controllerNoneCheckBox.CheckedAction = () =>
			{
				_selectedFunctionNode = null;
				_selectedFunctionNodeIndex = 0;

				if (_updateButton != null)
				{
					_updateButton.IsEnabled = true;
				}
			};

			for (int i = 0; i < _selectedFunction.Nodes.Count; i++)
			{
				WheelchairFunctionNode functionNode = _selectedFunction.Nodes[i];
				LorvatixCheckBox checkBox = new LorvatixCheckBox(ToolTip, 0, 0, Fonts.Regular, new TranslationObject(string.Format("{0}: {1} ({2})", functionNode.Index, functionNode.Label, functionNode.ItemNumber)), false, true, true);
				nodeCheckBoxes.Add(checkBox);

				checkBox.CheckedAction = () =>
				{
					_selectedFunctionNode = functionNode;
					_selectedFunctionNodeIndex = (int)(_selectedFunctionNode.Index);

					if (_updateButton != null)
					{
						_updateButton.IsEnabled = true;
					}
				};

				// Pre-checks the node matching the original node's FunctionNodeIndex, but only
				// when the original node has a function node.
				if (_originalNode.FunctionNode != null)
				{
					if (functionNode.Index.Equals(_originalNode.FunctionNodeIndex))
					{
						checkBox.Checked = true;
						_selectedFunctionNode = functionNode;
						_selectedFunctionNodeIndex = (int)(_selectedFunctionNode.Index);
					}
				}
			}

			AddControl(_nodeCheckBoxGroup = new LorvatixCheckBoxGroup(ToolTip, Space, yOffset + 2 * Space, TranslationKeys.Nodes, Fonts.Bold, nodeCheckBoxes, false, false, false, 20));

			AddControl(_updateButton = new LorvatixButton(ToolTip, Space, _nodeCheckBoxGroup.Bottom + 2 * Space, Math.Max(MinimumWidth - 2 * Space, _nodeCheckBoxGroup.Width), Fonts.ButtonRegular,	TranslationKeys.Ok.ToObject(), args => ButtonOkClick(), false, false));

			SetMenuPanelSize(_updateButton.Right + Space, _updateButton.Bottom + Space);

			// With no function node or index 0, "None" is checked and the selection is forced back
			// to -1, so the controller-none entry is never preselected.
			if (_originalNode.FunctionNode == null || _originalNode.FunctionNodeIndex == 0)
			{
				noneCheckBox.Checked = true;
				_selectedFunctionNode = null;
				_selectedFunctionNodeIndex = -1;
			}

			// OK starts disabled, and any check box click enables it.
			_updateButton.IsEnabled = false;
		}

		protected override void Form_KeyDown(KeyEventArgs e)
		{
			// Escape cancels the dialog. Enter goes through ButtonOkClick, so it has no effect
			// while OK is disabled.
			switch (e.KeyValue)
			{
				case ((char)(Keys.Escape)):
					e.Handled = true;
					InvokeSetDialogResult(DialogResult.Cancel);
					break;
				case ((char)(Keys.Enter)):
					ButtonOkClick();
					break;
			}
		}

		private void ButtonOkClick()
		{
			// The enabled state is the gate for committing: nothing is written unless a check box
			// callback has enabled the button.
			if (_updateButton != null && _updateButton.IsEnabled)
			{
				_wheelchairFunctionAndNode.Function = _selectedFunction;
				_wheelchairFunctionAndNode.Node = _selectedFunctionNode;
				_wheelchairFunctionAndNode.NodeIndex = _selectedFunctionNodeIndex;

				LogHandler.Log("Updating to function ID {0} and node index {1}", _selectedFunction.FunctionId.Value, _selectedFunctionNodeIndex);

				InvokeSetDialogResult(DialogResult.OK);
			}
		}

		protected override void Form_Closing()
		{
			// Nulling these after disposal makes a later ButtonOkClick or callback see no button
			// and do nothing.
			if (_nodeCheckBoxGroup != null)
			{
				_nodeCheckBoxGroup.Dispose();
				_nodeCheckBoxGroup = null;
			}

			if (_updateButton != null)
			{
				_updateButton.Dispose();
				_updateButton = null;
			}

			base.Form_Closing();
		}
	}
}
