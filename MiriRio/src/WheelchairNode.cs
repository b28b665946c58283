/*
 * Holds one node of a wheelchair system, keyed by a system id that also resolves the node's
 * function from the wheelchair definition. Setting SystemId looks up Function and FunctionName,
 * and setting FunctionNodeIndex then resolves FunctionNode from that Function and NodeType from
 * the global settings, so SystemId has to be set first for the second lookup to find anything.
 * Equality and ordering both compare SystemId alone. CompatibleNodes filters the definition's
 * function nodes by this node's NodeTypeId, and GetButtonState turns a 16-bit button mask into key
 * characters for two node types.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace MiriRio
{
    /// <summary>
    /// Holds information about a node that is to programmed later
    /// </summary>
    [ClassName("WheelchairNode")]
    public class WheelchairNode : IComparable
    {
        #region Attributes Private 
        /// <summary>
        /// Supplied by the constructor; when null, the SystemId setter skips the function lookup
        /// entirely.
        /// </summary>
        private WheelchairDefinition _wheelchairDefinition;
        private int _systemId;
        private uint _functionNodeIndex;
        #endregion


        #region Constructors
        /// <summary>
        /// The node starts out missing but successful, with status Ok in green and all 16 error
        /// mask bits set.
        /// </summary>
        public WheelchairNode(int index, WheelchairDefinition wheelchairDefinition)
        {
            this._wheelchairDefinition = wheelchairDefinition;
            Position = new KeyValuePair<short, short>(0, 0);

            // Assigned only after the definition is stored, because this setter reads it to look
            // up Function.
            SystemId = index;
            SerialNumber = 0;
            IsMissing = true;
            Success = true;
            NodeTypeVerified = false;
            FirmwareRevision = 0;
            FirmwareRevisionOk = false;
            FirmwareUpdateAvailable = false;
            Status = TranslationKeys.General_Ok;
            StatusColor = LorvatixColors.Green;
            NodeErrorsMask = 0xFFFF;
        }
        #endregion

        #region Attributes Public 
        public TranslationKeys Status { get; set; }
        public Color StatusColor { get; set; }
        public UInt16 NodeErrorsMask { get; set; }
        public bool NodeTypeVerified { get; set; }
        public uint FirmwareRevision { get; set; }
        public bool FirmwareRevisionOk { get; set; }
        public bool FirmwareUpdateAvailable { get; set; }
        public bool IsMissing { get; set; }
        public bool Success { get; set; }
        public uint SerialNumber { get; set; }
        public uint FunctionId { get; set; }
        public uint NodeTypeId { get; set; }
        public uint ActuatorType { get; set; }
        public KeyValuePair<Int16, Int16> Position { get; set; }
        
        
        /// <summary>
        /// These are filled only by the SystemId and FunctionNodeIndex setters. A failed lookup can
        /// leave FunctionName, FunctionNode or NodeType holding earlier values.
        /// </summary>
        public WheelchairFunction Function { get; private set; }
        public String FunctionName { get; private set; }
        public WheelchairFunctionNode FunctionNode { get; private set; }
        public NodeType NodeType { get; private set; }
        #endregion


        #region Compatible Nodes
        /// <summary>
        /// Get a list of functions with valid nodes but only including the compatible node for this node type
        /// </summary>
        public List<KeyValuePair<WheelchairFunction, List<WheelchairFunctionNode>>> CompatibleNodes
        {
            get
            {
                List<KeyValuePair<WheelchairFunction, List<WheelchairFunctionNode>>> compatibleFunctions =
                    new List<KeyValuePair<WheelchairFunction, List<WheelchairFunctionNode>>>();
                // With NodeTypeId 0 the result is an empty list. The list is rebuilt on every
                // read.
                if (NodeTypeId > 0)
                {
                    NodeType node = EnvironmentHandler.GlobalSettings.GetNodeType(NodeTypeId);
                    foreach (WheelchairFunction function in _wheelchairDefinition.Functions)
                    {
                        var compatibleNodes = new List<WheelchairFunctionNode>();
                        foreach (WheelchairFunctionNode functionNode in function.Nodes)
                        {
                            if (NodeTypeId != 0)
                            {
                                // If node type difined and not the compatible node then the node does not work
                                if (!functionNode.NodeTypeId.Equals(NodeTypeId) || !node.IsValidItemNumber(functionNode.ItemNumber))
                                {
                                    continue;
                                }
                            }
                            compatibleNodes.Add(functionNode);
                        }
                        // A function whose nodes all fail the type and item number checks is left
                        // out, so no entry ever holds an empty list.
                        if (compatibleNodes.Any())
                        {
                            compatibleFunctions.Add(new KeyValuePair<WheelchairFunction, List<WheelchairFunctionNode>>(function, compatibleNodes));
                        }
                    }
                }
                return compatibleFunctions;
            }
        }
        #endregion

        /// <summary>
        /// Function field in J1939, first byte in ID field
        /// </summary>
        public Int32 SystemId
        {
            get
            {
                return _systemId;
            }
            set
            {
                _systemId = value;
                if (_wheelchairDefinition != null)
                {
                    Function = _wheelchairDefinition.GetFunction((uint) _systemId);
                    if (Function != null)
                    {
                        FunctionName = Function.Label;
                    }
                }
            }
        }

        /// <summary>
        /// Index of the function node, as a particular function may have mmore than one CAN Id
        /// </summary>
        public uint FunctionNodeIndex
        {
            get
            {
                return _functionNodeIndex;
            }
            set
            {
                // _functionNodeIndex starts at 0, so assigning 0 as the first value returns here
                // and FunctionNode stays unresolved.
                if (_functionNodeIndex == value)
                {
                    return;
                }
                _functionNodeIndex = value;
                if (Function != null)
                {
                    FunctionNode = Function.GetNode(_functionNodeIndex);
                }
    
                // NodeType is taken from the function node's own type id, not from NodeTypeId.
                if (FunctionNode != null && EnvironmentHandler.GlobalSettings != null)
                {
                    NodeType = EnvironmentHandler.GlobalSettings.GetNodeType(FunctionNode.NodeTypeId);
                }
            }
        }

        public static bool operator ==(WheelchairNode node1, WheelchairNode node2)
        {
            // The casts to object keep this check from calling the operator again. When either
            // side is null, object.Equals is true only if both are null.
            if ((object) node1 == null || (object) node2 == null)
            {
                return Equals(node1, node2);
            }

            // Only SystemId is compared, so two nodes with different serial numbers but the same
            // id count as equal.
            return node1.SystemId.Equals(node2.SystemId);
        }
        public static bool operator !=(WheelchairNode node1, WheelchairNode node2)
        {
            return !(node1 == node2);
        }
        #region IComparable Members
        public int CompareTo(object obj)
        {
            var wheelchairNode = obj as WheelchairNode;
            if (wheelchairNode == null)
            {
                // Null or any other type throws instead of being ordered.
                throw new BusinessException("Object to compare to is not a WheelchairNode", true);
            }
            return SystemId.CompareTo(wheelchairNode.SystemId);
        }
        #endregion

        public string GetButtonState(UInt16 buttons)
        {
            const int numberOfBits = 16;
            // Only node types 4 and 7 produce output; every other node type, or a missing
            // FunctionNode, gives an empty string.
            bool isHandheld = FunctionNode != null && FunctionNode.NodeTypeId == 4;
            bool isPowerDock = FunctionNode != null && FunctionNode.NodeTypeId == 7;
            if (!isHandheld && !isPowerDock)
            {
                return string.Empty;
            }
            var result = new StringBuilder();
            // For handheld nodes this table maps output position i to a 1-based bit number; power
            // docks use bit i+1 directly. For example, on a handheld i=0 tests bit 4, mask 1 << 3
            // = 8, and appends '1' when it is set.
            int[] bitMask = new[] { 4, 3, 2, 1, 8, 7, 6, 5, 9, 10, 11, 12, 13, 14, 15, 16 };
            // Positions 0 to 8 print as '1' to '9' and positions 9 to 15 as 'A' to 'G', in
            // position order rather than bit order.
            for (int i = 0; i < numberOfBits; i++)
            { 
                // The subtraction binds tighter than the shift, so this tests 1 << (bit - 1).
                if ((buttons & (1 << (isHandheld ? bitMask[i] : i + 1) - 1)) > 0)
                {
                    // ASCII code for numbers "1" to "9" are 49 - 57
                    // ASCII code for letters "A" to "Z" are 65 - 90
                    result.Append((char) (i < 9 ? 49 + i : 65 + i - 9));
                }
            }
            return result.ToString();
        }

        public override string ToString()
        {
            return String.Format("ID: {0} Serial: {1} Firmware: {2} FirmwareOk: {3} Status: {4}", 
                SystemId, SerialNumber, FirmwareRevision, FirmwareRevisionOk, Status.Translate());
        }
    }
}
