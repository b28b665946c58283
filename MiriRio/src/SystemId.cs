namespace MiriRio
{
    /// <summary>
    /// This enumerator gives a number to each known system position.
    /// </summary>
    // 0..13 assigned SIDs, 14:Discard unit 15-99:Undefined
    public enum SystemId
    {
        /// <summary>
        /// Ids 0 to 13 are assigned positions and 14 discards a unit. Casting any other int to this
        /// enum does not fail, so check incoming values against the members.
        /// </summary>
        Free        = 0,  //!< Node position free
        Node1       = 1,  //!< Node position 1
        Node2       = 2,  //!< Node position 2
        Node3       = 3,  //!< Node position 3
        Node4       = 4,  //!< Node position 4
        Node5       = 5,  //!< Node position 5
        Node6       = 6,  //!< Node position 6
        Node7       = 7,  //!< Node position 7
        Node8       = 8,  //!< Node position 8
        Node9       = 9,  //!< Node position 9
        Node10      = 10, //!< Node position 10
        Node11      = 11, //!< Node position 11
        Node12      = 12, //!< Node position 12
        Node13      = 13, //!< Node position 13
        DiscardUnit = 14, //!< Discard unit position
        /// <summary>
        /// Temporary, Master and AnyNode continue directly after DiscardUnit.
        /// </summary>
        Temporary   = 15, //!< Undefined position
        Master      = 16, //!< Master position (on communication port)
        AnyNode     = 17, //!< In this state all nodes are assigned
        /// <summary>
        /// 99 stands apart from the contiguous 0 to 17 block.
        /// </summary>
        NotFittingNode = 99, //!< Non-described state
        /// <summary>
        /// The master's own parameters (system status, LIN current, voltages, inhibit out, light
        /// status: the Master node type's parameters in SettingsGlobal.xml) are read at the
        /// master's position; these names say which of them a caller reads.
        /// </summary>
        Devices     = Master, //!< Master device parameters
        LIN         = Master  //!< Master LIN bus parameters
    }
}
