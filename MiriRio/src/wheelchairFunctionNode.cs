using System;
using System.Collections.Generic;
using System.Linq;

namespace MiriRio
{
    [ClassName("WheelchairFunctionNode")]
    public class WheelchairFunctionNode
    {
        /// <summary>
        /// Zero means not set, so the getter substitutes a value from NodeTypeId on first read.
        /// </summary>
        private uint _calibrationType; // hardcoded according to node type when not set

        /// <summary>
        /// the entry read from the node configuration file
        /// </summary>
        public ConfigurationFileEntry Entry { get; set; }
        /// <summary>
        /// node index in software
        /// </summary>
        public uint Index { get; set; }
        /// <summary>
        /// node label in software
        /// </summary>
        public string Label { get; set; }
        /// <summary>
        /// node type as a string
        /// </summary>
        public string NodeType { get; set; }
        /// <summary>
        /// node type as and ID number
        /// </summary>
        public uint NodeTypeId { get; set; }
        /// <summary>
        /// name of the firmware file for this node
        /// </summary>
        public string FirmwareFileName { get; set; }
        /// <summary>
        /// name of the node model file
        /// </summary>
        public string ModelFileName { get; set; }
        /// <summary>
        /// name of the node user interface file
        /// </summary>
        public string UiFileName { get; set; }
        /// <summary>
        /// item number of the base component in this node
        /// </summary>
        public uint ItemNumber { get; set; }
        /// <summary>
        /// the current to use (in positive direction) in various checks
        /// </summary>
        public uint CalibrationCurrentIn { get; set; }
        /// <summary>
        /// the current to use (in negative direction) in various checks
        /// </summary>
        public uint CalibrationCurrentOut { get; set; }
        /// <summary>
        /// calibration type ID number for this node
        /// </summary>
        public uint CalibrationType
        {
            get
            {
                // Once a default is derived it is stored, so later changes to NodeTypeId do not
                // change it; setting 0 brings the derivation back.
                if (_calibrationType == 0)
                {
                    switch (NodeTypeId)
                    {
                        // Type 10 deliberately keeps 0, as does any type not listed, e.g.
                        // NodeTypeId 14 returns 0.
                        case 10:
                            break;
                        case 2:
                            _calibrationType = 140;
                            break;
                        case 8:
                        case 9:
                        case 11:
                        case 12:
                            _calibrationType = 144;
                            break;
                    }
                }
                return _calibrationType;
            }
            set
            {
                _calibrationType = value;
            }
        }
        /// <summary>
        /// the firmware revision used in this node as an integer
        /// </summary>
        public int FirmwareRevision { get; set; }
        /// <summary>
        /// the model number used in this node
        /// </summary>
        public uint ModelRevision { get; set; }
        /// <summary>
        /// the interface number used in this node
        /// </summary>
        public uint UiRevision { get; set; }
        /// <summary>
        /// parse and return the default parameter
        /// </summary>
        public int ActDefault
        {
            // All Act* getters read the named sub-entry of Entry, ignoring case, and return 0 when
            // it is absent; Entry must be set first or these throw.
            get
            {
                ConfigurationFileEntry defParam = Entry.SubEntries.FirstOrDefault(e => e.Name.Equals("ActDefault", StringComparison.InvariantCultureIgnoreCase));
                if (defParam != null) { return defParam.Value.ToInt(); }
                return 0;
            }
        }
        /// <summary>
        /// parse and return the minimum actuator setting
        /// </summary>
        public int ActMin
        {
            get
            {
                ConfigurationFileEntry minParam = Entry.SubEntries.FirstOrDefault(e => e.Name.Equals("ActMin", StringComparison.InvariantCultureIgnoreCase));
                if (minParam != null) { return minParam.Value.ToInt(); }
                return 0;
            }
        }
        /// <summary>
        /// parse and return the maximum actuator setting
        /// </summary>
        public int ActMax
        {
            get
            {
                ConfigurationFileEntry maxParam = Entry.SubEntries.FirstOrDefault(e => e.Name.Equals("ActMax", StringComparison.InvariantCultureIgnoreCase));
                if (maxParam != null) { return maxParam.Value.ToInt(); }
                return 0;
            }
        }
        /// <summary>
        /// parse and return the operating speed while extending
        /// </summary>
        public int ActSpeedIn
        {
            get
            {
                ConfigurationFileEntry inParam = Entry.SubEntries.FirstOrDefault(e => e.Name.Equals("ActSpeedIn", StringComparison.InvariantCultureIgnoreCase));
                if (inParam != null) { return inParam.Value.ToInt(); }
                return 0;
            }
        }
        /// <summary>
        /// parse and return the operating speed while retracting
        /// </summary>
        public int ActSpeedOut
        {
            get
            {
                ConfigurationFileEntry outParam = Entry.SubEntries.FirstOrDefault(e => e.Name.Equals("ActSpeedOut", StringComparison.InvariantCultureIgnoreCase));
                if (outParam != null) { return outParam.Value.ToInt(); }
                return 0;
            }
        }
        /// <summary>
        /// parse and return the bit mask defining which error features are enabled
        /// </summary>
        public int ActErrorsMask
        {
            // Read as a bit mask, so 0 from a missing entry means no error features enabled.
            get
            {
                ConfigurationFileEntry errorsParam = Entry.SubEntries.FirstOrDefault(e => e.Name.Equals("ActErrorsMask", StringComparison.InvariantCultureIgnoreCase));
                if (errorsParam != null) { return errorsParam.Value.ToInt(); }
                return 0;
            }
        }
        /// <summary>
        /// return all of the parameters configured in this node's configuration file entry
        /// </summary>
        public List<ConfigurationFileEntry> Parameters
        {
            // A fresh empty list is returned when no Parameters sub-entry exists, so additions to
            // it are not kept.
            get
            {
                ConfigurationFileEntry parameters = Entry.SubEntries.FirstOrDefault(e => e.Name.Equals("Parameters", StringComparison.InvariantCultureIgnoreCase));
                if (parameters != null) { return parameters.SubEntries; }
                return new List<ConfigurationFileEntry>();
            }
        }

        public WheelchairFunctionNode()
        {
            Index = 0;
            Label = string.Empty;
            NodeType = string.Empty;
            NodeTypeId = 0;
            FirmwareFileName = string.Empty;
            ModelFileName = string.Empty;
            UiFileName = string.Empty;
            ItemNumber = 0;
            // Both calibration currents default to 5000 here but are left at 0 by the other
            // constructor.
            CalibrationCurrentIn = 5000;
            CalibrationCurrentOut = 5000;
            CalibrationType = 0;
            FirmwareRevision = 0;
            ModelRevision = 0;
            UiRevision = 0;
        }

        /// <summary>
        /// Leaves Entry null and the calibration currents at 0.
        /// </summary>
        public WheelchairFunctionNode(uint index, string label, string nodeType, uint nodeTypeId, string firmwareFileName, uint itemNumber)
        {
            Index = index;
            Label = label;
            NodeType = nodeType;
            NodeTypeId = nodeTypeId;
            FirmwareFileName = firmwareFileName;
            ModelFileName = string.Empty;
            UiFileName = string.Empty;
            // Item numbers of 999999 or more are stored as 0.
            ItemNumber = itemNumber < 999999 ? itemNumber : 0;
            FirmwareRevision = 0;
            ModelRevision = 0;
            UiRevision = 0;
        }

        public override string ToString()
        {
            return string.Format("Index: {0} Label: {1} NodeType: {2} NodeTypeId: {3} FirmwareFileName: {4} ItemNumber: {5} FirmwareRevision: {6}", Index, Label, NodeType, NodeTypeId, FirmwareFileName, ItemNumber, FirmwareRevision);
        }
    }
}
