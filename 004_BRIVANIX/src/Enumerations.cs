namespace BRIVANIX
{
    /// <summary>
    /// Connector types. QUEUE..OTHER are 100..104: ConnectorEntity takes image slots as the value
    /// less ConnTypeBase (100). The values above 99 match NODE_TYPE, which DisplayModel casts to.
    /// Stored in the database by name.
    /// </summary>
    public enum ConnType
    {
        NONE = 0,
        QUEUE = 100,
        TOPIC = 101,
        FILE = 102,
        SHARED = 103,
        OTHER = 104,
        CONSUMES = 105,
        INVOKES = 106,
        Auto = 107,
        ClientInterface = 108,
        L7Intermediation = 109,
        L4Intermediation = 110,
        CallPath = 111,
        L3Connection = 112,
        CompositionSoa = 113,
        CompositionInfra = 114,
    }

    /// <summary>
    /// The role of an application at a connector (stored as a number), and of a connector's port
    /// in a display model. service..G_ROLE share their values with SUBNODE_TYPE.
    /// </summary>
    public enum ApplRole
    {
        service = 1,
        service_in = 2,
        service_out = 3,
        service_access = 4,
        Basic = 5,
        RoleProvider = 6,
        PUBLISHER = 10,
        SUBSCRIBER = 11,
        SOURCE = 12,
        SINK = 13,
        READER = 14,
        WRITER = 15,
        CONNECTED = 16,
        PROCESSOR = 17,
    }

    /// <summary>
    /// Node kinds of a display model: agents below 99, connectors above (equal to ConnType).
    /// </summary>
    public enum NODE_TYPE
    {
        UNRESOLVED = 0,
        AGENT = 1,
        APPL = 2,
        AGENT_GROUP = 3,
        COMP_APPL = 4,
        BUSINESS_UNIT = 5,
        ORGANIZATION = 6,
        SERVICE_REF = 100,
        CONS_IF = 105,
        INV_IF = 106,
        FLOWING_TUBE = 115,
        RESERVED_TUBE = 116,
    }

    /// <summary>
    /// Sub-node kinds; None..G_ROLE share their values with ApplRole.
    /// </summary>
    public enum SUBNODE_TYPE
    {
        None = 0,
        service = 1,
        service_in = 2,
        service_out = 3,
        service_access = 4,
        G_ROLE = 5,
        AGENT_LINK_SUBNODE = 20,
        SERVICE = 20,
        CONNECTOR_LINK_SUBNODE = 21,
        TUBE_SUBNODE = 22,
    }

    public enum DISPLAY_MODE
    {
        STD = 0,
        DM_BIRDSEYE = 1,
        SPHERES_GRAVITY = 2,
    }

    public enum DEP_DIRECTION
    {
        DEP_DOWNSTREAM = 0,
        DEP_UPSTREAM = 1,
        DEP_COMBINED = 2,
    }
}
