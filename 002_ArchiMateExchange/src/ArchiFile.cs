/*
 * Holds the settings that decide how applications, APIs, connectors and related entities are
 * represented when a model is exported to or imported from an ArchiMate exchange file, and the
 * tools to copy, check, compare, describe and persist them as JSON. ArchiRepDef bundles one
 * component representation, one API representation and a list of connector representations, and
 * TryDeserializeSettings backfills whatever a JSON string lacks so each definition ends with all
 * three parts and a connector entry for each type in RequiredConnTypes. Equals compares two
 * definitions into an ArchiRepDifference, which VerboseDifferences turns into a readable message.
 * Static tables map enum member names to values and element types to display and element names.
 * Clustering groups applications into connected clusters by walking consumption and connection
 * links, marking visited applications through their Tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Xml;
using System.IO.Compression;
using BRIVANIX;
using SelroRel;

namespace ArchiMateExchange
{
    /// <summary>
    /// The flags kept in private fields (ignore tags, ignore uuid, surrogate, no export,
    /// applications only) are not public properties, so System.Text.Json leaves them out of ToJSON.
    /// Spawn copies only ignore-tags, ignore-uuid and surrogate back by hand; NoExport and
    /// ExportApplicationsOnly start false in a spawned copy.
    /// </summary>
    public class ArchiRepDef
    {
        /// <summary>
        /// Backs Runtime: true selects the runtime view, false the functional (outline) view, as
        /// Verbose reports it.
        /// </summary>
        bool m_runtime = false;
        bool m_infraIncluded = false;
        /// <summary>
        /// Set true by the surrogate constructor and by setSurrogate, and changed by SetIgnoreTags;
        /// read through GetIgnoreTags.
        /// </summary>
        private bool m_ignoreTags = false;
        private bool m_ignoreUuid = false;
        /// <summary>
        /// Read only by IsSurrogate and Spawn; set only by the surrogate constructor and
        /// setSurrogate.
        /// </summary>
        private bool m_surrogate = false;
        private bool m_noInfoExport = false;
        private bool m_exportApplsOnly = false;
        /// <summary>
        /// Current local time as text in the current culture's default format, set by
        /// initializeInstance. The private setter means JSON deserialization does not restore it,
        /// so a deserialized or spawned copy carries the time of its own construction.
        /// </summary>
        public String DateCreated { get; private set; } = null;
        /// <summary>
        /// Copied from Housekeeping.LastSaveTimeDate when the instance is created; private setter,
        /// so not taken from JSON either.
        /// </summary>
        public string DateTimeDB { get; private set; }
        /// <summary>
        /// Joins the first two entries of Housekeeping.VersionDB with a dot, e.g. entries 3 and 2
        /// give "3.2".
        /// </summary>
        public string SoaScapeVersion { get; private set; } = null;
        public bool Runtime { get { return m_runtime; } set { m_runtime = value; } }
        /// <summary>
        /// Setting this also sets IntermediariesIncluded to the same value, so to have
        /// infrastructure without intermediaries set IntermediariesIncluded after this property,
        /// never before.
        /// </summary>
        public bool InfraIncluded
        {
            get { return m_infraIncluded; }
            set
            {
                m_infraIncluded = value;
                IntermediariesIncluded = value;
            }
        }
        public bool IntermediariesIncluded { get; set; } = false;
        public string ServiceDomain { get; set; } = "";
        /// <summary>
        /// Element type used for intermediaries; compared in Equals only for runtime views.
        /// </summary>
        public ArchiEltType IntermediaryRepresentation { get; set; } = ArchiEltType.Node;
        public ArchiRepComponent ApplRep { get; set; }
        public ArchiRepAPI ApiRep { get; set; }
        /// <summary>
        /// Holds one connector representation per connector type; Equals and TryDeserializeSettings
        /// look entries up by ConnectorType, so every list needs an entry for each type in
        /// RequiredConnTypes.
        /// </summary>
        public List<ArchiRepConnector> ConnRepList { get; set; }
        /// <summary>
        /// Public parameterless constructor, which System.Text.Json uses when deserializing; it
        /// fills in fresh default parts before JSON values are applied.
        /// </summary>
        public ArchiRepDef()
        {
            initializeInstance();
        }
        /// <summary>
        /// The defaults built by initializeInstance are replaced by the given parts; the list is
        /// stored as passed, not copied, and not checked for missing connector types.
        /// </summary>
        public ArchiRepDef(ArchiRepComponent applRep, ArchiRepAPI apiRep, List<ArchiRepConnector> connRepList)
        {
            initializeInstance();
            ApplRep = applRep;
            ApiRep = apiRep;
            ConnRepList = connRepList;
        }
        /// <summary>
        /// A surrogate definition starts with tags and uuids ignored; Runtime and ServiceDomain
        /// keep their defaults (false and empty), matching what setSurrogate forces.
        /// </summary>
        public ArchiRepDef(bool surrogate)
        {
            ApplRep = new ArchiRepComponent();
            initializeInstance();
            if (surrogate)
            {
                m_surrogate = true;
                m_ignoreTags = true;
                m_ignoreUuid = true;
            }
        }
        /// <summary>
        /// Stamps creation time and database info, then builds default application and API parts
        /// plus one default connector per required type.
        /// </summary>
        private void initializeInstance()
        {
            DateCreated = DateTime.Now.ToString();
            DateTimeDB = Housekeeping.LastSaveTimeDate;
            SoaScapeVersion = Housekeeping.VersionDB[0] + "." + Housekeeping.VersionDB[1];
            ConnRepList = new List<ArchiRepConnector>();
            ApplRep = new ArchiRepComponent();
            ApiRep = new ArchiRepAPI();
            // Adds five connectors in the order QUEUE, TOPIC, FILE, SHARED, OTHER, as listed in
            // RequiredConnTypes.
            foreach (ConnType ct in ArchiRepresentation.RequiredConnTypes)
            {
                ConnRepList.Add(new ArchiRepConnector(ct));
            }
        }
        public bool IsSurrogate()
        {
            return m_surrogate;
        }
        /// <summary>
        /// Setter overload; NoExport() with no argument is the matching getter on the same private
        /// field.
        /// </summary>
        public void NoExport(bool value)
        {
            m_noInfoExport = value;
        }
        /// <summary>
        /// Getter overload; the bool overload below sets the same field.
        /// </summary>
        public bool ExportApplicationsOnly()
        {
            return m_exportApplsOnly;
        }
        public bool NoExport()
        {
            return m_noInfoExport;
        }
        public void ExportApplicationsOnly(bool value)
        {
            m_exportApplsOnly = value;
        }
        /// <summary>
        /// Unrestricted, returns application, API and then every connector representation, e.g. 7
        /// entries with the five default connectors; restricted returns only the first two.
        /// </summary>
        public List<ArchiRepresentation> ToList(bool restricted = false)
        {
            List<ArchiRepresentation> reps = new List<ArchiRepresentation> { ApplRep, ApiRep };
            if (!restricted)
            {
                reps.AddRange(ConnRepList);
            }
            return reps;
        }
        /// <summary>
        /// Besides ignoring tags and uuids, clears Runtime and ServiceDomain, so a surrogate is
        /// always a functional view without domain restriction and always passes Verify.
        /// </summary>
        private void setSurrogate()
        {
            m_ignoreUuid = true;
            m_ignoreTags = true;
            m_surrogate = true;
            m_runtime = false;
            ServiceDomain = "";
        }
        public void SetIgnoreTags(bool ignore)
        {
            m_ignoreTags = ignore;
        }
        public bool GetIgnoreTags()
        {
            return m_ignoreTags;
        }
        public void SetIgnoreUuid(bool ignore)
        {
            m_ignoreUuid = ignore;
        }
        public bool GetIgnoreUuid()
        {
            return m_ignoreUuid;
        }
        /// <summary>
        /// Looks the domain up by the stored ServiceDomain name through SoaBrowser.
        /// </summary>
        public SelroRel.ServiceDomainEntity GetServiceDomain()
        {
            return SoaBrowser.GetServiceDomain(ServiceDomain);
        }
        /// <summary>
        /// Serializes only public properties with default options, so the private flags are absent
        /// from the text.
        /// </summary>
        public string ToJSON()
        {
            return System.Text.Json.JsonSerializer.Serialize(this);
        }
        /// <summary>
        /// Makes an independent copy by a JSON round trip; TryDeserializeSettings also backfills
        /// any missing parts. Throws when the round trip fails. DateCreated, DateTimeDB and
        /// SoaScapeVersion in the copy come from the copy's own construction.
        /// </summary>
        public ArchiRepDef Spawn()
        {
            if (!ArchiRepresentation.TryDeserializeSettings(ToJSON(), out ArchiRepDef def))
            {
                throw new Exception("cannot spawn ArchiRepDef");
            }
            // Restores the flags that the JSON text could not carry.
            def.SetIgnoreTags(m_ignoreTags);
            def.SetIgnoreUuid(m_ignoreUuid);
            if (m_surrogate)
            {
                // setSurrogate also clears Runtime and ServiceDomain on the copy, not just the
                // surrogate flag.
                def.setSurrogate();
            }
            return def;
        }
        /// <summary>
        /// The copy is forced into surrogate state whatever this definition's own state; this
        /// instance is left unchanged.
        /// </summary>
        public ArchiRepDef SpawnAsSurrogate()
        {
            ArchiRepDef def = Spawn();
            def.setSurrogate();
            return def;
        }
        /// <summary>
        /// The only rule checked: a runtime view must name a service domain. On failure err holds a
        /// line starting with a line break, e.g. "\r\n Runtime without a Service Domain!".
        /// </summary>
        public bool Verify(out string err)
        {
            err = "";
            if (Runtime && String.IsNullOrWhiteSpace(ServiceDomain))
            {
                err += "\r\n Runtime without a Service Domain!";
            }
            return String.IsNullOrWhiteSpace(err);
        }
        /// <summary>
        /// Builds a multi-line summary: an error block if Verify fails, then dates and version,
        /// then the view kind with its options, then the text each part writes through VerboseOn,
        /// in the order application, API, connectors.
        /// </summary>
        public string Verbose()
        {
            var sb = new System.Text.StringBuilder();
            if (!Verify(out string err))
            {
                sb.AppendLine("The definition is incorrect!");
                sb.AppendLine("    " + err);
                sb.AppendLine("");
            }
            sb.Append("Date Created: ");
            sb.Append(DateCreated);
            sb.Append(", SoaScape Version: ");
            sb.Append(SoaScapeVersion);
            sb.Append(", Exported form Soascape Database created: ");
            sb.AppendLine(DateTimeDB);
            // A functional view mentions the domain only when one is set; a runtime view always
            // prints it, even when empty.
            if (!Runtime)
            {
                sb.Append("Functional (Outline) View ");
                if (!String.IsNullOrWhiteSpace(ServiceDomain))
                {
                    sb.Append("- restricted to the Service Domain: " + ServiceDomain);
                }
                sb.AppendLine("");
            }
            else
            {
                sb.AppendLine("Runtime View, Service Domain: " + ServiceDomain);
                sb.AppendLine(InfraIncluded ? "   Infrastructure info included" : "   No infrastructure info");
                sb.AppendLine(IntermediariesIncluded ? "   Intermediaries included" : "   Intermediaries are not represented");
            }
            ApplRep.VerboseOn(sb);
            ApiRep.VerboseOn(sb);
            foreach (ArchiRepConnector crep in ConnRepList)
            {
                crep.VerboseOn(sb);
            }
            return sb.ToString();
        }
        /// <summary>
        /// compares a definition to a specified subject to be compared with this definition: e.g. an export definition from an import file
        /// we care about that if not same defitnion then there are differences in what elements are expected. We can, of course,
        /// for the dome part still match if the representation is the same but any need to import changed representation rules out a match.
        /// </summary>
        /// <param name="otherDef"></param>
        /// <param name="diff"></param>
        /// <returns></returns>
        public bool Equals(ArchiRepDef otherDef, out ArchiRepDifference diff)
        {
            // A missing definition counts as different in every respect, including every required
            // connector type.
            if (otherDef == null)
            {
                diff = new ArchiRepDifference(true);
                return false; ;
            }
            diff = new ArchiRepDifference(false);
            // Domain is compared only when the realms agree, and then in functional views too; a
            // realm or domain mismatch also marks Applications different, which alone makes the
            // result false.
            diff.Realm = Runtime != otherDef.Runtime; // functional or runtime view
            diff.Domain = !diff.Realm && !ServiceDomain.Equals(otherDef.ServiceDomain); // service domain effects only runtime views
            if (diff.Domain || diff.Realm)
            {
                diff.Applications = true;
            }
            // Ownership inclusion and the API representation type are compared for both views.
            diff.BusinessUnits = ApplRep.OwnershipIncluded != otherDef.ApplRep.OwnershipIncluded;
            diff.Services = ApiRep.RepTypeApi != otherDef.ApiRep.RepTypeApi;
            // Interconnection
            foreach (var repCon in ConnRepList)
            {
                // only one connector of same kind to match
                var match = otherDef.ConnRepList.Find(rc => (rc.ConnectorType==repCon.ConnectorType));
                // Looks up the other definition's connector of the same type; this relies on
                // otherDef holding an entry for each type this list has, which initializeInstance
                // and TryDeserializeSettings provide for the required types. For example, QUEUE
                // represented by different element types here and there adds QUEUE to Connectors.
                if (repCon.RepresentationType != match.RepresentationType)
                {
                    diff.Connectors.Add(repCon.ConnectorType);
                }
            }
            // Runtime View only
            if (Runtime)
            {
                // These five flags are compared only when this definition is a runtime view; for
                // two functional views they stay false from the constructor, so e.g. differing
                // InfraIncluded does not count.
                diff.Endpoints = (ApiRep.EndpointsIncluded != otherDef.ApiRep.EndpointsIncluded) ||
                    (ApiRep.RepTypeEndpoint != otherDef.ApiRep.RepTypeEndpoint);
                diff.Intermediaries = IntermediariesIncluded != otherDef.IntermediariesIncluded;
                diff.IntermediaryRepresentation = IntermediaryRepresentation != otherDef.IntermediaryRepresentation;
                diff.Infra = InfraIncluded != otherDef.InfraIncluded;
                diff.EndpointConsumingRel = ApiRep.EndpointConsumingRel != otherDef.ApiRep.EndpointConsumingRel;
            }
            // Both views agree
            diff.ApiConsumingRel = ApiRep.ApiConsumingRel != otherDef.ApiRep.ApiConsumingRel;  
            // Differs if the API part's flag differs; if it matches, each connector's own flag is
            // compared by type and the first mismatch sets it and ends the scan.
            diff.AddonRelationA2A = ApiRep.AddonRelationA2A != otherDef.ApiRep.AddonRelationA2A;
            if (!diff.AddonRelationA2A) // check the conn types
            {
                foreach (var repCon in ConnRepList)
                {
                    // only one connector of same kind to match
                    var match = otherDef.ConnRepList.Find(rc => (rc.ConnectorType == repCon.ConnectorType));
                    if (repCon.AddonRelationA2A != match.AddonRelationA2A)
                    {
                        diff.AddonRelationA2A = true;
                        break;
                    }
                }
            }
            // True only when no listed flag is set and no connector differs. Realm and Domain act
            // through Applications; OutlineRestricted is not consulted.
            return !(diff.Applications ||
                diff.Services ||
                diff.Endpoints ||
                diff.BusinessUnits ||
                diff.Intermediaries ||
                diff.IntermediaryRepresentation ||
                diff.Infra ||
                diff.AddonRelationA2A || 
                diff.ApiConsumingRel ||
                diff.EndpointConsumingRel ||
                (diff.Connectors.Count>0)
                );
        }
        private void setAllDifferent(ArchiRepDifference diff)
        {
            diff.Realm = true;
            diff.Domain = true;
            diff.OutlineRestricted = true;
            diff.Applications = true;
            diff.Services = true;
            diff.Endpoints = true;
            diff.Infra = true;
            diff.Intermediaries = true;
            diff.IntermediaryRepresentation = true;
            diff.BusinessUnits = true;
            diff.Connectors = new List<ConnType>();
            foreach (var ct in ArchiRepresentation.RequiredConnTypes)
            {
                diff.Connectors.Add(ct);
            }
        }
        /// <summary>
        /// Starts with a fixed header line, then one line for each of realm, domain, ownership and
        /// infrastructure, then element and relation differences each gathered onto one
        /// comma-separated line. For example, Services plus a QUEUE connector difference gives
        /// "APIs, QUEUE".
        /// </summary>
        public static string VerboseDifferences(ArchiRepDifference diff)
        {
            var msg = new System.Text.StringBuilder("Representations in the imported ArchiMate model differ from the requested export representations!\r\n");
            if (diff.Realm)
            {
                msg.AppendLine(" >The realm (Runtime / Functional) differs");
            }
            if (diff.Domain)
            {
                // The text lists every known service domain name from SoaBrowser, not the two
                // values that were compared.
                msg.AppendLine(" >The Service Domain (" + String.Join(", ", SoaBrowser.AllServiceDomainNames()) + ") differs");
            }
            if (diff.BusinessUnits)
            { 
                msg.AppendLine(" >The use of ownership (Business Units) differs");
            }
            if (diff.Infra)
            {
                msg.AppendLine(" >Infrastructure (hosts) differs");
            }
            List<string> compsDiff = new List<string>();
            List<string> reldiff = new List<string>();

            if (diff.Services)
            {
                compsDiff.Add("APIs");
            }
            if (diff.Endpoints)
            {
                compsDiff.Add("Endpoints");
            }
            // Either intermediary flag yields one "Intermediaries" entry, never two.
            if (diff.Intermediaries || diff.IntermediaryRepresentation)
            {
                compsDiff.Add("Intermediaries");
            }
            foreach (var ct in diff.Connectors)
            {
                // Enum.GetName gives the member's declared name, e.g. "QUEUE".
                compsDiff.Add(Enum.GetName(typeof(BRIVANIX.ConnType), ct));
            }
            if (compsDiff.Count() > 0)
            {
                msg.AppendLine(" >Element representations are different for:");
                msg.AppendLine("     " + String.Join(", ", compsDiff));
            }

            if (diff.ApiConsumingRel)
            {
                reldiff.Add("API consuming relations");
            }
            if (diff.EndpointConsumingRel)
            {
                reldiff.Add("Endpoint consuming relations");
            }
            if (diff.AddonRelationA2A)
            {
                reldiff.Add("Appl-to-Appl relations for at least one interconnction sort");
            }
            if (reldiff.Count() > 0)
            {
                msg.AppendLine(" >Explicitly specified relations differ:");
                msg.AppendLine("     " + String.Join(", ", reldiff));
            }
            return msg.ToString();
        }
    }
    /// <summary>
    /// This reprsents what representation of various conceptual elements is specified in the import archimate expression.
    /// The Soascape ArchiMate Exchange has special capability to restore a Soascape DB from an archimate xml file but is constrained
    /// by what is represented in the archiMate file.
    /// If here is not enough information to restore a Soascape DB, we need to represent a number of elements (SURROGATES in Soascape speak)
    /// </summary>
    public struct ArchiRepDifference
    {
        /// <summary>
        /// Functional versus runtime view; a mismatch also sets Applications in ArchiRepDef.Equals.
        /// </summary>
        public bool Realm;
        /// <summary>
        /// Set only by the constructor; Equals does not compare anything into it.
        /// </summary>
        public bool OutlineRestricted;
        /// <summary>
        /// Service domain mismatch, computed only when the realms match.
        /// </summary>
        public bool Domain;

        /// <summary>
        /// Set by a realm or domain mismatch, or by the constructor.
        /// </summary>
        public bool Applications;
        public bool BusinessUnits;
        public bool Services;
        public bool Endpoints;
        public bool Infra;
        public bool Intermediaries;
        public bool IntermediaryRepresentation;

        /// <summary>
        /// Set when the add-on application-to-application flag differs on the API part or on any
        /// connector.
        /// </summary>
        public bool AddonRelationA2A; // only conn-types that may be reliably inferred from A2A
        public bool ApiConsumingRel; // not reliably inferred
        public bool EndpointConsumingRel; // not reliably inferred
        /// <summary>
        /// Connector types whose representation differs. Being a reference inside a struct, the
        /// list is shared by every copy of the struct value.
        /// </summary>
        public List<ConnType> Connectors;
        /// <summary>
        /// Sets every flag to the argument; Connectors starts empty, or holds every required
        /// connector type when different is true.
        /// </summary>
        public ArchiRepDifference(bool different)
        {
            Realm = different;
            OutlineRestricted = different;
            Domain = different;
            Applications = different;
            Services = different;
            Endpoints = different;
            Infra = different;
            Intermediaries = different;
            IntermediaryRepresentation = different;
            BusinessUnits = different;
            ApiConsumingRel = different;
            EndpointConsumingRel = different;
            AddonRelationA2A = different;
            Connectors = new List<ConnType>();
            if (different)
            {
                foreach (var ct in ArchiRepresentation.RequiredConnTypes)
                {
                    Connectors.Add(ct);
                }
            }
        }
    }
    /// <summary>
    /// Plain container for an export selection: the subset kind, realm, domain and lists of chosen
    /// entities, with every list starting empty and never null.
    /// </summary>
    public class ArchiSubsetDef
    {
        public ExportSubset Selection;
        public Realm Realm;
        public ServiceDomainEntity ServiceDomain;
        public List<ApplEntity> SelectedApps = new List<ApplEntity>();
        public List<AgentEntity> SelectedAgents = new List<AgentEntity>();
        public List<ApplEntity> Applications = new List<ApplEntity>();
        public List<ServiceEntity> Services = new List<ServiceEntity>();
        public List<ConnectorEntity> Connectors = new List<ConnectorEntity>();
        public ArchiSubsetDef()
        {
        }
        /// <summary>
        /// Sets only the selection; realm and domain keep their default values.
        /// </summary>
        public ArchiSubsetDef(ExportSubset selection)
        {
            this.Selection = selection;
        }
    }
    [System.Text.Json.Serialization.JsonDerivedType(typeof(ArchiRepConnector))]
    [System.Text.Json.Serialization.JsonDerivedType(typeof(ArchiRepAPI))]

    public partial class ArchiRepresentation
    {
        /// <summary>
        /// The model to which th erepresentation corresponds
        /// </summary>
        public virtual string Model { get; set; } = null;
        /// <summary>
        /// Which ArchiMate model and element types this represntation applies to.
        /// </summary>
        public virtual ArchiModelType ModelType { get; set; } = ArchiModelType.Undefined;
        /// <summary>
        /// Archimate part type that this include (for connectors: the relation type), if the part is typically represented by two different
        /// element types use the alternate representation type
        /// </summary>
        public ArchiEltType RepresentationType { get; set; } = ArchiEltType.Undefined;

        public ArchiRepresentation()
        {
        }
        /// <summary>
        /// Serializes with the base class as the declared type, using default options.
        /// </summary>
        public virtual string ToJSON()
        {
            return System.Text.Json.JsonSerializer.Serialize(this);
        }
        /// <summary>
        /// The base version yields an empty string; subclasses can override it to build a short
        /// code from the definition.
        /// </summary>
        public virtual string Mnemonic(ArchiRepDef def)
        {
            return "";
        }
        /// <summary>
        /// Delegates the text to VerboseOn, which the partial class supplies.
        /// </summary>
        public string Verbose()
        {
            var sb = new System.Text.StringBuilder();
            VerboseOn(sb);
            return sb.ToString();
        }
        /// <summary>
        /// Type tests that all answer false here; a subclass overrides the one that matches it.
        /// </summary>
        public virtual bool IsApiType() { return false; }
        public virtual bool IsComponentType() { return false; }
        public virtual bool IsConnectorType() { return false; }
        /// <summary>
        /// Returns Model, which is null unless set.
        /// </summary>
        public override string ToString()
        {
            return Model;
        }
        /// <summary>
        /// Testing de-/serialization
        /// </summary>
        /// <returns></returns>
        public static string TestSerialization()
        {
            // Round-trips a default definition through JSON and returns the serialized text; an
            // exception from deserializing it reaches the caller.
            var json = System.Text.Json.JsonSerializer.Serialize(createDefaultRepresentations());
            var defx = System.Text.Json.JsonSerializer.Deserialize<ArchiRepDef>(json);
            return json;
        }
        /// <summary>
        /// Builds default parts with one connector per required type and passes them to the
        /// three-part constructor, which replaces the defaults it creates itself.
        /// </summary>
        private static ArchiRepDef createDefaultRepresentations()
        {
            List<ArchiRepConnector> connReps = new List<ArchiRepConnector>();
            ArchiRepComponent applRep = new ArchiRepComponent();
            ArchiRepAPI apiRep = new ArchiRepAPI();
            foreach (ConnType ct in ArchiRepresentation.RequiredConnTypes)
            {
                connReps.Add(new ArchiRepConnector(ct));
            }
            return new ArchiRepDef(applRep, apiRep, connReps);
        }
        /// <summary>
        /// this overload retries the exchange, one call will deserialize the retry, the other the new default
        /// </summary>
        /// <param name="jsonStrings"></param>
        /// <param name="repDefLast"></param>
        /// <param name="repDefDefault"></param>
        /// <param name="needsSave"></param>
        public static bool DeserializeExchangeSettings(string[] jsonStrings, out ArchiRepDef repDefLast, out ArchiRepDef repDefDefault, out bool needsSave)
        {
            // Index 0 holds the last-used settings and index 1 the default settings; the array
            // needs at least two entries. needsSave tells the caller the stored strings should be
            // rewritten because at least one was unreadable.
            bool gotLast =  TryDeserializeSettings(jsonStrings[0], out repDefLast);
            bool gotDefault =  TryDeserializeSettings(jsonStrings[1], out repDefDefault);

            if (gotLast & gotDefault)
            {
                needsSave = false;
                return true;
            }
            else if (gotLast)
            {
                // The good string is deserialized again rather than sharing the object, so the two
                // results are separate and editing one leaves the other unchanged.
                TryDeserializeSettings(jsonStrings[0], out repDefDefault);
                needsSave = true;
                return true;
            }
            else if (gotDefault)
            {
                TryDeserializeSettings(jsonStrings[1], out repDefLast);
                needsSave = true;
                return true;
            }
            else
            {
                // Only when neither string can be read: both results are built-in defaults and the
                // method returns false.
                repDefDefault = createDefaultRepresentations();
                repDefLast = createDefaultRepresentations();
                needsSave = true;
                return false;
            }
        }
        /// <summary>
        /// used by perspectives to veridy the their saved state - default values are restored if necessary
        /// </summary>
        /// <param name="json"></param>
        /// <param name="rep"></param>
        /// <returns></returns>
        public static bool TryDeserializeSettings(string json, out ArchiRepDef rep)
        {
            // Invalid JSON is logged with the raw text and yields false; a JSON null literal also
            // yields false, without logging.
            try
            {
                rep = System.Text.Json.JsonSerializer.Deserialize<ArchiRepDef>(json);
            }
            catch (Exception err)
            {
                SyraRa.OutputLog.PROCESS_EXCEPTION("Error deserializing ArchiMate exchange settings: " + json, err, false);
                rep = null;
                return false;
            }
            if (rep == null)
            {
                return false;
            }
            // Fills any part missing from the JSON with defaults, so a successful result never has
            // null parts.
            if (rep.ApplRep == null)
            {
                rep.ApplRep = new ArchiRepComponent(); 
            }
            if (rep.ApiRep == null)
            {
                rep.ApiRep = new ArchiRepAPI();
            }
            if (rep.ConnRepList == null)
            {
                rep.ConnRepList = new List<ArchiRepConnector>();
            }
            // Appends a default connector for each required type missing from the list, e.g. a
            // list holding only QUEUE and FILE gains TOPIC, SHARED and OTHER at its end; entries
            // already present, including other types, are kept.
            foreach (ConnType cType in ArchiRepresentation.RequiredConnTypes) {
                if (rep.ConnRepList.Find(c => (c.ConnectorType == cType)) == null)
                {
                    rep.ConnRepList.Add(new ArchiRepConnector(cType));
                }
            }
            return true;
        }
        // representations
        public static readonly Dictionary<string, EntityType> ENTITY = (new List<EntityType>((EntityType[])Enum.GetValues(typeof(EntityType)))).ToDictionary(p => Enum.GetName(typeof(EntityType), p));
        /// <summary>
        /// Maps each member name, e.g. "Node", to its enum value, so names read from text can be
        /// turned back into values.
        /// </summary>
        public static readonly Dictionary<string, ArchiEltType> ELT = ((new List<ArchiEltType>((ArchiEltType[])Enum.GetValues(typeof(ArchiEltType)))).ToDictionary(p => Enum.GetName(typeof(ArchiEltType), p)));
        /// <summary>
        /// Same name-to-value mapping for relation types.
        /// </summary>
        public static readonly Dictionary<string, ArchiRelType> RELS = ((new List<ArchiRelType>((ArchiRelType[])Enum.GetValues(typeof(ArchiRelType)))).ToDictionary(p => Enum.GetName(typeof(ArchiRelType), p)));
        // concrete implementation of SoaScape entities
        public static readonly Dictionary<ArchiEltType, ArchiElt> ELTNAMES = new Dictionary<ArchiEltType, ArchiElt>()
        {
            { ArchiEltType.BusinessActor, new ArchiElt(ArchiEltType.BusinessActor, "Business Actor", "BusinessActor") },
            { ArchiEltType.ApplicationComponent, new ArchiElt(ArchiEltType.ApplicationComponent, "Application Component", "ApplicationComponent") },
            { ArchiEltType.ApplicationService, new ArchiElt(ArchiEltType.ApplicationService, "Application Service", "ApplicationService") },
            { ArchiEltType.ApplicationInterface, new ArchiElt(ArchiEltType.ApplicationInterface, "Application Interface", "ApplicationInterface") },
            { ArchiEltType.TechnologyService, new ArchiElt(ArchiEltType.TechnologyService, "Technology Service", "TechnologyService") },
            { ArchiEltType.Artifact, new ArchiElt(ArchiEltType.Artifact, "Artifact", "Artifact") },
            { ArchiEltType.DataObject, new ArchiElt(ArchiEltType.DataObject, "Data Object", "DataObject") },
            { ArchiEltType.Node, new ArchiElt(ArchiEltType.Node, "Node", "Node") },
            { ArchiEltType.SystemSoftware, new ArchiElt(ArchiEltType.SystemSoftware, "System Software", "SystemSoftware") }
        };
        /// <summary>
        /// Separate instances from those held in ELTNAMES, so comparing one of these with the
        /// matching ELTNAMES entry by reference gives false.
        /// </summary>
        public static readonly ArchiElt BusinessActor = new ArchiElt(ArchiEltType.BusinessActor, "Business Actor", "BusinessActor");
        public static readonly ArchiElt ApplicationComponent = new ArchiElt(ArchiEltType.ApplicationComponent, "Application Component", "ApplicationComponent");
        public static readonly ArchiElt ApplicationService = new ArchiElt(ArchiEltType.ApplicationService, "Application Service", "ApplicationService");
        public static readonly ArchiElt ApplicationInterface = new ArchiElt(ArchiEltType.ApplicationInterface, "Application Interface", "ApplicationInterface");
        public static readonly ArchiElt TechnologyService = new ArchiElt(ArchiEltType.TechnologyService, "Technology Service", "TechnologyService");
        public static readonly ArchiElt Artifact = new ArchiElt(ArchiEltType.Artifact, "Artifact", "Artifact");
        public static readonly ArchiElt DataObject = new ArchiElt(ArchiEltType.DataObject, "Data Object", "DataObject");
        public static readonly ArchiElt Node = new ArchiElt(ArchiEltType.Node, "Node", "Node");
        public static readonly ArchiElt SystemSoftware = new ArchiElt(ArchiEltType.SystemSoftware, "System Software", "SystemSoftware");
        public static readonly ArchiRel Serving = new ArchiRel(ArchiRelType.Serving, "Serving");
        public static readonly ArchiRel Triggering = new ArchiRel(ArchiRelType.Triggering, "Triggering");
        public static readonly ArchiRel Realization = new ArchiRel(ArchiRelType.Realization, "Realization");
        public static readonly ArchiRel Association = new ArchiRel(ArchiRelType.Association, "Association");
        public static readonly ArchiRel Composition = new ArchiRel(ArchiRelType.Composition, "Composition");
        public static readonly ArchiRel Assignment = new ArchiRel(ArchiRelType.Assignment, "Assignment");
        public static readonly ArchiRel Flow = new ArchiRel(ArchiRelType.Flow, "Flow");
        public static readonly ArchiRel Access = new ArchiRel(ArchiRelType.Access, "Access");                                                                           
        /// <summary>
        /// The no-relation entry displays as "----".
        /// </summary>
        public static readonly ArchiRel None = new ArchiRel(ArchiRelType.None, "----");
        /// <summary>
        /// The five connector types each definition must hold a representation for; their order
        /// sets the order of default connector lists.
        /// </summary>
        public static readonly List<BRIVANIX.ConnType> RequiredConnTypes = new List<BRIVANIX.ConnType>() { ConnType.QUEUE, ConnType.TOPIC, ConnType.FILE, ConnType.SHARED, ConnType.OTHER };
    }

    /// <summary>
    /// Pairs an element type with a display name containing spaces and an element name without
    /// them, e.g. "Application Component" and "ApplicationComponent"; ToString returns the display
    /// name.
    /// </summary>
    public class ArchiElt
    {
        public ArchiEltType Type { get; private set; }
        public string Name { get; private set; }
        public string ElementName { get; private set; }
        public ArchiElt(ArchiEltType type, string name, string eltTypeName)
        {
            Type = type;
            Name = name;
            ElementName = eltTypeName;
        }
        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Pairs a relation type with one name used both for display and as the element name.
    /// </summary>
    public class ArchiRel
    {
        public ArchiRelType Type { get; private set; }
        public string Name { get; private set; }
        public string ElementName { get; private set; }
        public ArchiRel(ArchiRelType type, string name)
        {
            Type = type;
            Name = name;
            ElementName = name;
        }
        public override string ToString()
        {
            return Name;
        }
    }
    /// <summary>
    /// An element whose concept is always API; Service casts the wrapped entity, so reading it when
    /// the entity is of another kind throws an invalid cast.
    /// </summary>
    public class ArchiService : ArchiElement
    {
        public ServiceEntity Service
        {
            get { return (ServiceEntity)m_soaScapeEntity; }
        }

        /// <summary>
        /// Loads id, name and documentation from an XML node through the base class, then marks the
        /// concept as API.
        /// </summary>
        public ArchiService(ArchiEltType eltType, string suffix, XmlNode svcNode, XmlNamespaceManager nsMgr)
        {
            loadEltFromXmlNode(eltType, suffix, svcNode, nsMgr);
            this.Concept = EntityType.API;
        }
        /// <summary>
        /// Stores the name, passes id and doc to pruneErroneusCsv, then marks the concept as API.
        /// </summary>
        public ArchiService(string id, string name, string doc)
        {
            m_archiName = name;
            pruneErroneusCsv(id, doc);
            this.Concept = EntityType.API;
        }
    }
    /// <summary>
    /// One group of applications reachable from one another; grouping uses each application's Tag
    /// to mark it visited, overwriting whatever Tag held before.
    /// </summary>
    public class Clustering
    {
        public List<ApplEntity> Cluster { get; private set; }= new List<ApplEntity> ();
        public Clustering()
        {
            Excluded = new List<ApplEntity>();
        }
        /// <summary>
        /// Stores the list as passed, not a copy.
        /// </summary>
        public Clustering(List<ApplEntity> excluded)
        {
            Excluded = excluded;
        }
        public List<ApplEntity> Excluded { get; private set; }
        // analyze the entire collection
        public static List<Clustering> Analyze() { return AnalyzeApps(SoaBrowser.AllApplications, new List<ApplEntity>()); }
        /// <summary>
        /// can be used to analyse the effect of excluding apps on clustering
        /// </summary>
        /// <param name="entities"></param>
        /// <param name="excluded"></param>
        /// <returns></returns>
        public static List<Clustering> AnalyzeApps(List<ApplEntity> entities, List<ApplEntity> excluded)
        {
            // Clears Tag on every given application first, then each one still untagged seeds a
            // new cluster that processIt fills with all it can reach. An excluded application is
            // never tagged, so each one in entities adds an empty cluster.
            List<Clustering> result = new List<Clustering>();
            foreach (ApplEntity ent in entities)
            {
                ent.Tag = null;
            }
            foreach (ApplEntity ent in entities) { 
                if (ent.Tag == null)
                {
                    var clTmp = new Clustering();
                    processIt(clTmp, ent, excluded);
                    result.Add(clTmp);
                }
            }
            return result;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="clIn"></param>
        /// <param name="app"></param>
        /// <param name="excluded"></param>
        /// <param name="stop">no call means the stream (either upstream or downstram flow has stopped</param>
        private static void processIt(Clustering clIn, ApplEntity app, List<ApplEntity> excluded, bool stop = false)
        {
            // Depth-first walk: an application already tagged or excluded ends the branch;
            // otherwise it joins the cluster and is tagged before any recursion, so cycles between
            // applications end.
            if (app.Tag != null)
            {
                return;
            }
            if (excluded.Contains(app))
            {
                return;
            }
            var upAppls = app.ConsumedByApplications;
            clIn.Cluster.Add(app);
            app.Tag = clIn; // so we don't visit it again
            bool endPath = (upAppls.Count == 0);
            // Follows the applications that provide the services this one consumes, each provider
            // once, then the applications consuming this one, then directly connected
            // applications.
            foreach (var a in app.ConsumedServices.ConvertAll<ApplEntity>(s => s.Application).Distinct().ToList())
            {
                processIt(clIn, a, excluded, endPath);
            }
            foreach (ApplEntity upApp in upAppls)
            {
                    processIt(clIn, upApp, excluded, endPath);
            }
            foreach (ApplEntity ap in app.ConnectedApps())
            {
                processIt(clIn, ap, excluded, endPath);
            }
        }
    }
}
