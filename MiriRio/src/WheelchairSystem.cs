using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Contains methods for easier viewing and debugging of the class WheelchairSystem.
/// </summary>
namespace MiriRio
{
    /// <summary>
    /// Static holder for the one connected chair. All state lives in static members, so reading a
    /// second system or an ICS file overwrites what was read before.
    /// </summary>
    [ClassName("WheelchairSystem")]
    public static class WheelchairSystem
    {
        /// <summary>
        /// On rewrites from the legacy system the old versions should be that.
        /// </summary>
        private const uint _OldVersionLegacy = 3323;
        /// <summary>
        /// On rewrites from the arm system the old version should be that.
        /// </summary>
        private const uint _OldVertsionArm = 99;

        /// <summary>
        /// Return the old version for the current wheelchairsystem.
        /// </summary>
        public static uint OldVersion
        {
            get
            {
                // With no master set there is no system to rewrite from, so zero is returned in
                // place of either constant.
                if (Master == null) return 0;

                // Which old version applies depends only on the master's TiArmNode flag. Nodes and
                // Type are not consulted.
                if (Master.TiArmNode) return _OldVertsionArm;
                return _OldVersionLegacy;
            }
        }
        /// <summary>
        /// Set to true if readed from an ICS-file.
        /// </summary>
        public static bool ReadFromIcs { get; set; }
        /// <summary>
        /// Set to true if the settings should not be without verifing.
        /// </summary>
        public static bool QuickWrite { get; set; }
        /// <summary>
        /// Set to true if the master have been verified.
        /// </summary>
        public static bool MasterVerified { get; set; }
        /// <summary>
        /// Set to true if the nodes have been verified.
        /// </summary>
        public static bool NodesVerified { get; set; }
        /// <summary>
        /// The type and SubTypes of the wheelchair.
        /// </summary>
        public static WheelchairType Type { get; set; }
        /// <summary>
        /// Information and properties about the master of the wheelchair.
        /// </summary>
        public static WheelchairMaster Master { get; set; }
        /// <summary>
        /// List of nodes in the wheelchair.
        /// </summary>
        public static List<WheelchairNode> Nodes { get; set; }
        /// <summary>
        /// List of subfiles in the wheelchair system.
        /// </summary>
        public static List<SubFileIcs3> SubFiles { get; set; }

        /// <summary>
        /// Constructor that creates new classes for type, master and node list.
        /// </summary>
        static WheelchairSystem()
        {
            // These flags start false and stay false until the read, write and verify steps set
            // them. Code that checks them before those steps sees an unverified, unread system.
            ReadFromIcs = false;
            QuickWrite = false;
            MasterVerified = false;
            NodesVerified = false;
            // Type, Master and both lists start as empty objects rather than null, so callers can
            // use them without null checks until something assigns null. OldVersion still guards
            // Master against null because the setter allows it.
            Type = new WheelchairType();
            Master = new WheelchairMaster();
            Nodes = new List<WheelchairNode>();
            SubFiles = new List<SubFileIcs3>();
        }

        /// <summary>
        /// Returns the node with the specified id, else null.
        /// </summary>
        /// <param name="systemId">System id of node.</param>
        /// <returns>Node that matches id, else null.</returns>
        public static WheelchairNode Node(int systemId)
        {
            // Returns the first node whose SystemId equals the argument. Duplicate ids therefore
            // hide every later node with the same id. An empty list gives null.
            return (from n in Nodes where n.SystemId.Equals(systemId) select n).FirstOrDefault();
        }
    }
}
