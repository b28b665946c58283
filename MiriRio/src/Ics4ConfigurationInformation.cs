using System;
using System.Collections.Generic;
using System.Linq;

namespace MiriRio
{
    #region Ics4ConfigurationInformation
    /// <summary>
    /// The configuration an ICS4 master module reports (command GetConfigurationInfo). Each block
    /// is a composite context specific entry whose tag says which block it is; see the tag
    /// constants.
    /// </summary>
    [ClassName("Ics4ConfigurationInformation")]
    public class Ics4ConfigurationInformation
    {
        /// <summary>
        /// Block tags: the master block holds serial number, organisation id, product id, command
        /// protocol version, firmware version, seat plugin version and seat plugin type; the node
        /// block one composite per node; the firmware block one composite (node type, software
        /// version) per node firmware the master holds.
        /// </summary>
        public const byte MasterTag = 0;
        public const byte NodeConfigurationsTag = 1;
        public const byte NodeFirmwaresTag = 2;

        public uint SerialNumber { get; set; }
        public uint OrganisationId { get; set; }
        public uint ProductId { get; set; }
        public uint CommandProtocolVersion { get; set; }
        public uint Version { get; set; }
        public uint SeatPluginVersion { get; set; }
        public uint SeatPluginType { get; set; }
        public List<Ics4NodeConfiguration> NodeConfigurations { get; set; }
        public List<Ics4NodeFirmwareInformation> NodeFirmwareInformations { get; set; }

        public Ics4ConfigurationInformation()
        {
            NodeConfigurations = new List<Ics4NodeConfiguration>();
            NodeFirmwareInformations = new List<Ics4NodeFirmwareInformation>();
        }

        /// <summary>
        /// Blocks with an unknown tag are skipped; a block that cannot be read sets invalid.
        /// </summary>
        public Ics4ConfigurationInformation(List<TlvEntry> entries, ref bool invalid)
            : this()
        {
            try
            {
                foreach (var entry in entries)
                {
                    var items = entry.Entries(ref invalid);
                    switch (entry.Tag)
                    {
                        case MasterTag:
                            SerialNumber = items[0].CreateUnsignedIntValue();
                            OrganisationId = items[1].CreateUnsignedIntValue();
                            ProductId = items[2].CreateUnsignedIntValue();
                            CommandProtocolVersion = items[3].CreateUnsignedIntValue();
                            Version = items[4].CreateUnsignedIntValue();
                            SeatPluginVersion = items[5].CreateUnsignedIntValue();
                            SeatPluginType = items[6].CreateUnsignedIntValue();
                            break;
                        case NodeConfigurationsTag:
                            foreach (var item in items)
                            {
                                var values = item.Entries(ref invalid).Select(v => v.CreateUnsignedIntValue()).ToList();
                                NodeConfigurations.Add(new Ics4NodeConfiguration
                                {
                                    Id = values[0],
                                    LinBus = values[1],
                                    NodeType = values[2],
                                    ActuatorType = values[3],
                                    FunctionId = values[4],
                                    SoftwareVersion = values[5],
                                    SerialNumber = values[6]
                                });
                            }
                            break;
                        case NodeFirmwaresTag:
                            foreach (var item in items)
                            {
                                var values = item.Entries(ref invalid).Select(v => v.CreateUnsignedIntValue()).ToList();
                                NodeFirmwareInformations.Add(new Ics4NodeFirmwareInformation { NodeType = values[0], SoftwareVersion = values[1] });
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("Invalid configuration information: {0}", ex.Message);
                invalid = true;
            }
        }

        /// <summary>
        /// The firmware versions the master holds for a node type, e.g. "3, 4".
        /// </summary>
        public string FirmwaresString(uint nodeType)
        {
            return string.Join(", ", NodeFirmwareInformations.Where(f => f.NodeType == nodeType).Select(f => f.SoftwareVersion));
        }
    }
    #endregion

    #region Ics4NodeConfiguration
    /// <summary>
    /// A node the master has configured: its index, LIN bus, type, function and what it runs.
    /// </summary>
    [ClassName("Ics4NodeConfiguration")]
    public class Ics4NodeConfiguration
    {
        public uint Id { get; set; }
        public uint LinBus { get; set; }
        public uint NodeType { get; set; }
        public uint ActuatorType { get; set; }
        public uint FunctionId { get; set; }
        public uint SoftwareVersion { get; set; }
        public uint SerialNumber { get; set; }
    }
    #endregion

    #region Ics4NodeFirmwareInformation
    /// <summary>
    /// A node firmware stored in the master.
    /// </summary>
    [ClassName("Ics4NodeFirmwareInformation")]
    public class Ics4NodeFirmwareInformation
    {
        public uint NodeType { get; set; }
        public uint SoftwareVersion { get; set; }
    }
    #endregion
}
