using System.Runtime.Versioning;

namespace ArchiMateExchange
{
    [SupportedOSPlatform("windows")]
    public enum VERSION
    {
        v2, v3
    }


    public enum EntityType
    {
        BusinessUnit = 1, Application, Intermediary, Endpoint, Host, Product, CompositeApplication,
        /// <summary>
        /// Connector kinds run from Queue = 100 up to OtherConnector = 104; AnyConnector = 114 and
        /// API = 200 sit outside that run.
        /// </summary>
        API = 200, Queue = 100, Topic, FileConnector, DbConnector, OtherConnector, AnyConnector = 114,
        Undefined = 0
    }

    internal static class CONST
    {
        public const string ArchimateOwner = "BusinessActor";
        public const string ArchimateAppl = "ApplicationComponent";
        public const string ArchimateService = "ApplicationService";
        public const string ArchimateEndpoint = "ApplicationInterface";
        public const string ArchimateNode = "Node";
    }


    /// <summary>
    /// Element and relation kinds share this enum; elements start at 100 and relations at 1000,
    /// matching ArchiEltType and ArchiRelType number for number, so values can be cast between
    /// them.
    /// </summary>
    public enum ArchiType
    {
        Undefined = 99,
        None = 999,
        ApplicationComponent = 100,
        BusinessActor,
        ApplicationService,
        ApplicationInterface,
        TechnologyService,
        Artifact,
        DataObject,
        Node,
        Realization = 1000,
        Serving,
        Association,
        Composition,
        Triggering,
        Assignment,
        Flow,
        Access
    }

    public enum ArchiEltType // Archimate Canvas Model Types
    {
        Undefined = 99,                             // 99
        ApplicationComponent = 100,                 // 100
        BusinessActor,                              // 101
        ApplicationService,                         // 102
        ApplicationInterface,                       // 103
        TechnologyService,                          // 104
        Artifact,                                   // 105
        DataObject,                                 // 106
        Node,                                       // 107
        SystemSoftware                              // 108
    }

    public enum ArchiRelType
    {
        None = 999,
        Realization = 1000,
        Serving,
        Association,
        Composition,
        Triggering,
        Assignment,
        Flow,
        Access
    }

    public enum ArchiRelQualifier
    {
        /// <summary>
        /// Qualifiers after None count upward from 10000, as the trailing comments show.
        /// </summary>
        None = 9999, // 9999
        Access, //10000
        Read, //10001
        Write, //10002
        ReadWrite, //10003
        Directed //10004
    }

    public enum ArchiModelType
    {
        ApiModel = 0,
        Q_T_Model = 1,
        DataModel = 2,
        Component = 100,
        Undefined = 101
    }

    [System.FlagsAttribute]
    public enum ExportSubset
    {
        None = 0, //000
        Merged = 1, //001
        Selected = 2, //010
        Context = 4, //100
        /// <summary>
        /// Combined members are bitwise ORs, so test them with HasFlag or masking rather than
        /// equality.
        /// </summary>
        MergedOrSelected = Merged | Selected, //011,
        MergedInContext = Merged | Context, //101
        SelectedInContext = Selected | Context, //110
        MergedOrSelectedInContext = Merged | Selected | Context, //111
    }

    [System.FlagsAttribute]
    public enum MergeFlags
    {
        /// <summary>
        /// Bits can be combined; each member is a distinct power of two, up to 512.
        /// </summary>
        None = 0,                     // 00 0'0000'0000 normal, not a change
        Not_Matched_By_Name = 1,      // 00 0'0000'0001 not matched by name after merge
        Not_Matched_By_Uuid = 2,      // 00 0'0000'0010 not matched by uuid after merge
        Not_Matched_By_Remerge = 4,   // 00 0'0000'0100 not matched by name and uuid in remerge

        Multiple_Instances_Remerge = 8,       // 00 0'0000'1000 multiple instances even after remerge
        Representation_Change = 16,   // 00 0'0001'0000 changed in SO or the loaded SOA
        Remerge_Sibling = 32,         // 00 0'0010'0000 discovered as sibling with multiple instances of parent 
                                      // Remerge Sibling as False indicates a change in the applcation's merge path according to the last processed mergepath
        Added_By_Remerge = 64,        // 00 0'0100'0000 added by the remerge mechanism for incremental updates
        Type_Change_By_Remerge = 128, // 00 0'1000'0000 swapping with EndpointDB was required causing relationship and endpoint type change for manual update

        Discarded_By_Remerge = 256,   // 00 1'0000'0000 discovered and discarded by the remerge mechanism as inherited item for incremental updates
        /// <summary>
        /// Value 512 is bit 9.
        /// </summary>
        Discarded_By_Subsetting = 512  // 01 0'0000'0000 merged application/service/endpoint not required for inclusion for asset subsetting
    }
}
