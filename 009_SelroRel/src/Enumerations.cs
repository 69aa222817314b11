using System.Runtime.Versioning;

namespace SelroRel
{
    [Flags]
    public enum LinkStatus
    {
        /// <summary>
        /// The communication interface still exists, but the flow rule is defunct
        /// </summary>
        AccessPolicyWithdrawn = 1 << 0
    }

    public enum GridCellCode
    {
        Text,
        LargeText,
        Link,
        Check,
        Num,
        Boolean,
        DropDownList
    };

    /// <summary>
    ///  Elements which can be exported to .aml
    /// </summary>
    [Flags]
    public enum Exportable
    {
        ArchiMate = 1 << 0,
        Scripting = 1 << 1,
        /// <summary>
        /// All combines both flags; a new flag must be added to it by hand.
        /// </summary>
        All = ArchiMate + Scripting
    }

    public interface IRegistryReader
    {
        bool ReadFile(string path, out string contents);
        bool GetUrl(IntermediaryEntity im, string registryFolder, string fileName, out string url);
    }

    [Flags]
    public enum EndpointError
    {
        None = 0,
        MissingProtectedEndpoint = 1 << 0,
        CannotProcess = 1 << 7,
        MissingResolutionPath = 1 << 8,
        MissingName = 1 << 10,
        TechnicalError = 1 << 13,
        MissingId = 1 << 14,
        ErrorInXml = 1 << 15,
        IoError = 1 << 16,
        ErroneusRegistryFolder = 1 << 17
    }

    [Flags]
    public enum SourcePolicy
    {
        None = 0,
        User = 1 << 0,
        Ip = 1 << 1,
        Certificate = 1 << 2,     // used both 
        Key0 = 1 << 3,      // Monitoring rules file
        Key1 = 1 << 5,          // Request/Response  Forwarding rules file
        Key2 = 1 << 6,          // Forwarding data
        IpRange = 1 << 7,       //  Intermediate. The next three enumerations will never appear in the end
        IpWithinRange = 1 << 8,
        /// <summary>
        /// ApiKey and IpWithinRange share the value 256, so HasFlag and ToString cannot tell them
        /// apart.
        /// </summary>
        ApiKey = 1 << 8,        // the case of address, key.   This set, between 6 and 10, applies only to source rules, not Uses and Interacts
        ClientId = 1 << 9,
        MessagePush = 1 << 12,
        /// <summary>
        /// AllPolicy leaves out User, MessagePush and PolicyAlgorithm; because ApiKey equals
        /// IpWithinRange, it covers that bit too.
        /// </summary>
        AllPolicy = Ip + Certificate + Key0 + Key1 + Key2 + IpRange + ApiKey + ClientId,
        PolicyAlgorithm = 1 << 30
    }

    [Flags]
    public enum SourceLog                         // inverse of corresponding SourcePolicy
    {
        None = 0,
        Ip = 1 << 1,       // only field directly entered, e.g. 127.0.0.1
        Certificate = 1 << 2,      // used both 
        Key0 = 1 << 3,          // Monitoring rules file
        Key1 = 1 << 5,                  // Request/Response  Forwarding rules file
        Key2 = 1 << 6,                  // Forwarding data
        IpWithinRange = 1 << 8,          //             
        /// <summary>
        /// Same value as IpWithinRange, so the two are indistinguishable at runtime.
        /// </summary>
        ApiKey = 1 << 8,              // the case of address, key.   This set, between 256 and 1024, applies only to source rules, not Uses
        ClientId = 1 << 9,
        /// <summary>
        /// The values match the SourcePolicy values of the same names, so a cast between the two
        /// enums keeps the meaning of each of these bits.
        /// </summary>
        AllLog = Ip + Certificate + Key0 + Key1 + Key2 + ApiKey + ClientId
    }

    public enum Realm
    {
        Outline,
        Realization,
        Deployment
    }

    [SupportedOSPlatform("windows")]
    public static class CONST
    {
        private const string DummyEntityName = "_auto_";
    }
}
