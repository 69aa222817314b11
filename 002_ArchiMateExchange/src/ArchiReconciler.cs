/*
 * Reconciles an ArchiMate model with the SoaScape repository through static state shared by every
 * method. A model is either read from an exchange file (LoadXml, then a ProcessModelFromXml
 * overload) or built empty (BuildCleanArchiFromSoaScape). The merge sorts each imported element
 * kind into matched, unmatched and new lists by UUID or by name, then derives the wanted relations
 * from SoaScape structure. SaveXML and SaveCsvAll verify the export choices, merge if nothing is
 * merged, re-merge or subset when choices differ or a subset is set, drop discarded nodes, assign
 * IDs to new items and write the result.
 */
using BRIVANIX;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System;
using System.Text;
using SyraRa;
using SelroRel;
using SoaScape3D;
using System.ComponentModel;
using System.Reflection;

namespace ArchiMateExchange
{
    /// <summary>
    /// ArchiReconciler
    /// </summary>
    public class ArchiReconciler
    {
        /// <summary>
        /// Base names of the three CSV files SaveCsvAll writes. openOutputCsvFile puts the export
        /// prefix and "all-" in front and ".csv" behind, so prefix "m1-" with the elements name
        /// gives "m1-all-elements.csv".
        /// </summary>
        public const string ElementsFileName = "elements";
        public const string PropertiesFileName = "properties";
        public const string RelationsFileName = "relations";

        /// <summary>
        /// Header rows of the elements, relations and properties CSV files: semicolon-separated,
        /// every column name in double quotes, matching the column order the export lines are
        /// expected to follow.
        /// </summary>
        private const string c_csvEltHeader = "\"ID\";\"Type\";\"Name\";\"Documentation\"";
        private const string c_csvRelHeader = "\"ID\";\"Type\";\"Name\";\"Documentation\";\"Source\";\"Target\";\"Specialization\"";
        private const string c_csvPropHeader = "\"ID\";\"Key\";\"Value\"";

        //
        public static ArchiRepDef? ActiveChoices  { get; private set; } = null;
        /// <summary>
        /// Choices recorded in the loaded model, set by LoadXml or by a ProcessModelFromXml
        /// overload and cleared to null by initializeBase. Null means there is no import history,
        /// and verifyAndCompareChoices then accepts any export definition without comparing.
        /// ActiveChoices holds the definition that currently drives merge and export, set only by
        /// setParams4MergeAndExport.
        /// </summary>
        public static ArchiRepDef? ImportChoices { get; private set; } = null;
        /// <summary>
        /// True only after merge or reMergeAndSubset has finished without failure. Both are set to
        /// false at their start, so a failed run leaves it false, and SaveXML and SaveCsvAll then
        /// start a fresh merge.
        /// </summary>
        private static bool c_isMerged = false;
        /// <summary>
        /// Set once a model file has been processed or an empty model has been built by
        /// getEmptyXml; initializeBase resets it together with c_isMerged.
        /// </summary>
        private static bool c_isLoaded = false;
        //
        public static string IdPrefix { get; } =  "id-";

        // XML (only) state
        private static ArchimateXml? c_Xml;
        /// <summary>
        /// Imported elements per kind, taken from ArchimateXml by doProcessModelFromXml and reset
        /// to empty by initializeBase. They are the input the merge matches against SoaScape
        /// entities; applications and composites are kept as ArchiComponent so ownership can be
        /// read.
        /// </summary>
        private static List<ArchiComponent> c_importedApplications = new List<ArchiComponent>();
        private static List<ArchiComponent> c_importedComposites = new List<ArchiComponent>();
        private static List<ArchiElement> c_importedServices = new List<ArchiElement>();
        private static List<ArchiElement> c_importedBusinessUnits = new List<ArchiElement>();
        private static List<ArchiElement> c_importedEndpoints = new List<ArchiElement>();
        private static List<ArchiElement> c_importedIntermediaries = new List<ArchiElement>();
        private static List<ArchiElement> c_importedConnectors = new List<ArchiElement>();
        private static List<ArchiElement> c_importedHosts = new List<ArchiElement>();
        /// <summary>
        /// Relations read from the model. addMatchedOrNew and its variants search this list by
        /// type, source and target to decide whether a wanted relation already exists and can be
        /// kept.
        /// </summary>
        private static List<ArchiRelation> c_importedRelations = new List<ArchiRelation>();
        /// <summary>
        /// Imported property definitions keyed by their ID; initializeProps4Merge copies them into
        /// the residue before each property merge.
        /// </summary>
        private static Dictionary<string, ArchiProperty> c_importedProperties = new Dictionary<string, ArchiProperty>();

        // merge state
        private static List<ArchiElement> c_matchedApplications = new List<ArchiElement>();
        /// <summary>
        /// The merge keeps up to four lists per kind: matched (imported and found in SoaScape,
        /// nodes updated in place), new (SoaScape entity with no imported counterpart, empty ID
        /// until export), unmatched (imported but not found) and invalidated (dropped by a re-merge
        /// or by subsetting). Only matched and new elements are written on export.
        /// </summary>
        private static List<ArchiElement> c_newApplications = new List<ArchiElement>();
        private static List<ArchiElement> c_matchedComposites = new List<ArchiElement>();
        private static List<ArchiElement> c_newComposites = new List<ArchiElement>();
        private static List<ArchiElement> c_matchedBusinessUnits = new List<ArchiElement>();
        private static List<ArchiElement> c_newBusinessUnits = new List<ArchiElement>();
        private static List<ArchiElement> c_matchedServices = new List<ArchiElement>();
        private static List<ArchiElement> c_newServices = new List<ArchiElement>();
        private static List<ArchiElement> c_matchedEndpoints = new List<ArchiElement>();
        private static List<ArchiElement> c_newEndpoints = new List<ArchiElement>();
        private static List<ArchiElement> c_matchedIntermediaries = new List<ArchiElement>();
        private static List<ArchiElement> c_newIntermediaries = new List<ArchiElement>();
        private static List<ArchiElement> c_matchedConnectors = new List<ArchiElement>();
        private static List<ArchiElement> c_newConnectors = new List<ArchiElement>();
        private static List<ArchiElement> c_matchedHosts = new List<ArchiElement>();
        private static List<ArchiElement> c_newHosts = new List<ArchiElement>();
        /// <summary>
        /// Property definitions written for SoaScape data, keyed by ID: imported definitions reused
        /// by name plus newly numbered ones created by mergeProperties.
        /// </summary>
        private static Dictionary<string, ArchiProperty> c_mergedProperties = new Dictionary<string, ArchiProperty>();
        /// <summary>
        /// Imported property definitions not claimed by mergeProperties. SaveXML writes them back
        /// next to the merged ones, and the indicator and UUID properties are looked up here by
        /// name or added here when first created.
        /// </summary>
        private static Dictionary<string, ArchiProperty> c_importResidueProperties = new Dictionary<string, ArchiProperty>();

        /// <summary>
        /// Imported relations that the merge wants again; SaveXML hands them to ArchimateXml for
        /// updating and SaveCsvAll writes them.
        /// </summary>
        private static List<ArchiRelation> c_matchedRelations = new List<ArchiRelation>();
        /// <summary>
        /// Relations to be created; they have no ID until addGeneratedIds gives them one during
        /// export.
        /// </summary>
        private static List<ArchiRelation> c_newRelations = new List<ArchiRelation>();
        /// <summary>
        /// Imported relations that processApiConsumerRel no longer wants; mergeRelations removes
        /// their nodes from the model XML at its end.
        /// </summary>
        private static List<ArchiRelation> c_invalidatedRelations = new List<ArchiRelation>();

        /// <summary>
        /// Imported elements with no SoaScape counterpart. eliminateUnmatched removes the nodes of
        /// the business unit, endpoint, intermediary, service, connector and host lists; the
        /// application and composite lists are only reported through the Tally and Unmatched
        /// accessors.
        /// </summary>
        private static List<ArchiElement> c_unmatchedApplications = new List<ArchiElement>();
        private static List<ArchiElement> c_unmatchedComposites = new List<ArchiElement>();
        private static List<ArchiElement> c_unmatchedBusinessUnits = new List<ArchiElement>();
        private static List<ArchiElement> c_unmatchedEndpoints = new List<ArchiElement>();
        private static List<ArchiElement> c_unmatchedIntermediaries = new List<ArchiElement>();
        private static List<ArchiElement> c_unmatchedServices = new List<ArchiElement>();
        private static List<ArchiElement> c_unmatchedConnectors = new List<ArchiElement>();
        private static List<ArchiElement> c_unmatchedHosts = new List<ArchiElement>();

        /// <summary>
        /// Elements dropped by a re-merge or by subsetting, usually flagged with the reason;
        /// eliminateInvalidated removes their nodes from the model before export.
        /// </summary>
        private static List<ArchiElement> c_invalidatedApplications = new List<ArchiElement>();
        private static List<ArchiElement> c_invalidatedComposites = new List<ArchiElement>();
        private static List<ArchiElement> c_invalidatedBusinessUnits = new List<ArchiElement>();
        private static List<ArchiElement> c_invalidatedEndpoints = new List<ArchiElement>();
        private static List<ArchiElement> c_invalidatedIntermediaries = new List<ArchiElement>();
        private static List<ArchiElement> c_invalidatedServices = new List<ArchiElement>();
        private static List<ArchiElement> c_invalidatedConnectors = new List<ArchiElement>();
        private static List<ArchiElement> c_invalidatedHosts = new List<ArchiElement>();

        /// <summary>
        /// Imported components that had no owning business actor while ownership matching was on;
        /// mergeComponents2 puts each of them in the unmatched list as well. ComponentsWithoutOwner
        /// exposes the application list only.
        /// </summary>
        private static List<ArchiElement> c_appsWithoutOwner = new List<ArchiElement>();
        private static List<ArchiElement> c_compositesWithoutOwner = new List<ArchiElement>();

        private static char[] c_separators = new char[] { ';' };
        /// <summary>
        /// Connector representation choice per connector entity type, rebuilt from
        /// ActiveChoices.ConnRepList on every setParams4MergeAndExport call.
        /// </summary>
        private static Dictionary<EntityType, ArchiRepConnector> c_connRepresentations = new Dictionary<EntityType, ArchiRepConnector>();
        /// <summary>
        /// In-scope SoaScape applications and composites for the current choices, cached by
        /// setParams4MergeAndExport. The composites are derived from the applications outside the
        /// unrestricted outline, so the applications must be cached first.
        /// </summary>
        private static List<ApplEntity> c_soascapeApps = new List<ApplEntity>();
        private static List<CompositeApplEntity> c_soascapeComposites = new List<CompositeApplEntity>();

        /// <summary>
        /// Relation type names used by CSV export, filled by setCsvMode for the current VER; stays
        /// null until SaveCsvAll has run once.
        /// </summary>
        public static Dictionary<ArchiRelType, string> RelTypesNames { get; private set; } = null;
        /// <summary>
        /// ArchiMate element type per SoaScape entity type, rebuilt by setParams4MergeAndExport
        /// from the active choices; ArchiEltNameFor reads it.
        /// </summary>
        public static Dictionary<EntityType, ArchiElt> EltTypesNames;

        /// <summary>
        /// Exchange format version in use. The three maps below give, per version, the name-node
        /// tag, the property-definition tag and the attribute a property uses to refer to its
        /// definition; the accessors further down read them with VER.
        /// </summary>
        public static VERSION VER { get; private set; } = VERSION.v3;
        public static Dictionary<VERSION, string> NameNodes = new(){ {VERSION.v3, "name"}, {VERSION.v2, "label"} };
        public static Dictionary<VERSION, string> PropNodes = new(){ {VERSION.v3, "propertyDefinition"}, {VERSION.v2, "propertydef"} };
        public static Dictionary<VERSION, string> PropRefs = new() { { VERSION.v3, "propertyDefinitionRef" }, { VERSION.v2, "identifierref" } };

        /// <summary>
        /// Property definition IDs laid out in ApplEntity.ArchiPropertiesNames order, built by
        /// orderedPropKeys4SoaScape during mergeProperties and passed to Attach of applications and
        /// composites so their properties line up with the definitions.
        /// </summary>
        private static string[] c_propKeysOrdered;

        /// <summary>
        /// The name of the 'XProperty' property in Archi that is running this plugin - should report version/service.ID of this connection
        /// ArchiconnectorPlugin V3.3.0 does not reset this property when client reconnects to service!
        /// </summary>
        public static string SoaScapePropertyName { get; private set; } = "X_SOASCAPE";

        /// <summary>
        /// Name of the property that carries an element's UUID in the export; getUuidProperty finds
        /// or creates its definition by this name.
        /// </summary>
        public static string UuidPropertyName { get; private set; } = "X_ID";

        public static bool PrecedenceArchi { get; set; } =  true;

        /// <summary>
        /// Per EntityType, in an array indexed by the enum's integer value, the properties of the
        /// matching SoaScape entity class that are marked exportable to ArchiMate; null in slots
        /// for types that have none. Built once by ensureInternalPropertiesInfo.
        /// </summary>
        public static List<PropertyInfo>[] ExportablePropertiesInfo { get; private set; } = null;

        /// <summary>
        /// Property definition IDs matching ExportablePropertiesInfo slot by slot and property by
        /// property, rebuilt by orderedExportablePropKeys at the end of each property merge.
        /// </summary>
        public static string[][] ExportablePropKeysOrdered { get; private set; } = null;


        //
        // 3 state variables (in addition to the data for import source data) 
        //
        private static bool c_UsingAnyInfra = false;
        /// <summary>
        /// Service domain named by the active choices, or null when none is named. With the realm
        /// it decides which SoaScape entities the getRelevant methods return; runtime branches
        /// dereference it without a null check.
        /// </summary>
        private static ServiceDomainEntity? c_serviceDomain = null;
        /// <summary>
        /// Subset set by SetSubset. With Selection None no subsetting runs and the subset realm and
        /// domain are not checked by VerifyExportChoices.
        /// </summary>
        private static ArchiSubsetDef c_subsetDef = new ArchiSubsetDef(ExportSubset.None);

        /// <summary>
        /// Message of the last failure, read through LastError; it is overwritten by each failing
        /// step and not cleared on success.
        /// </summary>
        private static string c_lastError = "";
        public static string LastError => c_lastError;

        /// <summary>
        /// 
        /// </summary>
        public static bool VER3 => VER == VERSION.v3;
        //
        public static string PropGroupNode => PropNodes[VER] + "s";
        /// <summary>
        /// PropGroupNode appends "s" to the property node, giving "propertyDefinitions" for v3 and
        /// "propertydefs" for v2; these accessors read the maps above with the current VER, so
        /// changing VER changes every tag they return.
        /// </summary>
        public static string PropNode => PropNodes[VER];
        public static string NameNode => NameNodes[VER];
        public static string PropRefAttr => PropRefs[VER];

        /// <summary>
        /// 
        /// </summary>
        /// <param name="elt"></param>
        /// <returns></returns>
        public static string ArchiEltNameFor(ArchiElement elt)
        {
            // Fails if EltTypesNames has not yet been built by setParams4MergeAndExport or has no
            // entry for the element's concept.
            return EltTypesNames[elt.Concept].ElementName;
        }
        //
        private static Realm c_exchangeRealm = Realm.Outline;

        /// <summary>
        /// Outline is the functional realm chosen when Runtime is false; the Deployment realm is
        /// used otherwise. OUTLINE_RESTRICTED narrows the outline to one service domain when the
        /// choices name one.
        /// </summary>
        private static bool OUTLINE_REALM => c_exchangeRealm == Realm.Outline;
        private static bool OUTLINE_RESTRICTED => c_exchangeRealm == Realm.Outline && c_serviceDomain != null;

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public static bool MayChangeExportVersion()
        {
            // The export version may change while nothing is merged or no model is loaded; once
            // both hold, IDs and nodes already depend on the version.
            return !c_isMerged || !IsLoaded;
        }
        //
        //  MERGE and EXPORT - the preparation and execution
        //
        private static void setParams4MergeAndExport(ArchiRepDef choices)
        {
            // Makes choices the active definition and derives from it the service domain, realm,
            // element type names, connector representations and the cached in-scope applications
            // and composites. Every later merge, re-merge and export step reads these, so it must
            // run before any of them.
            ActiveChoices = choices;

            // An empty or whitespace name means no domain restriction. A name that SoaBrowser does
            // not resolve throws, after ActiveChoices has already been replaced.
            if (!string.IsNullOrWhiteSpace(ActiveChoices.ServiceDomain))
            {
                c_serviceDomain = SoaBrowser.GetServiceDomain(ActiveChoices.ServiceDomain);
                if (c_serviceDomain == null)
                {
                    throw new Exception(ActiveChoices.ServiceDomain + "is not a ServiceDomain name");
                }
            }
            else
            {
                c_serviceDomain = null;
            }

            // Runtime selects the Deployment realm; OUTLINE_REALM and OUTLINE_RESTRICTED read this
            // field, and the getRelevant methods branch on them.
            c_exchangeRealm = ActiveChoices.Runtime ? Realm.Deployment : Realm.Outline;

            // Build element type names
            //
            EltTypesNames = new Dictionary<EntityType, ArchiElt>
            {
                { EntityType.BusinessUnit, ArchiRepresentation.BusinessActor },
                { EntityType.Application, ArchiRepresentation.ApplicationComponent },
                { EntityType.CompositeApplication, ArchiRepresentation.ApplicationComponent },
                { EntityType.Intermediary, ArchiRepresentation.ELTNAMES[ActiveChoices.IntermediaryRepresentation] },
                { EntityType.Host, ArchiRepresentation.Node },
                { EntityType.Product, ArchiRepresentation.SystemSoftware},
                { EntityType.API, ArchiRepresentation.ELTNAMES[ActiveChoices.ApiRep.RepTypeApi] },
                { EntityType.Endpoint, ArchiRepresentation.ELTNAMES[ActiveChoices.ApiRep.RepTypeEndpoint] }
            };
            //
            // get the connector type-specific representation...
            //
            foreach (var choice in ActiveChoices.ConnRepList)
            {
                // Each connector type gets its own element type from the choice. Add throws if a
                // connector type repeats in ConnRepList or, cast to EntityType, collides with one
                // of the keys set above.
                EltTypesNames.Add((EntityType)choice.ConnectorType, ArchiRepresentation.ELTNAMES[choice.RepresentationType]);
            }
            //
            // build dictionary for runtime use
            //
            c_connRepresentations.Clear();
            // The dictionary is cleared just above so that a second call does not fail on keys
            // added by the first; connector relations look up the same choices through
            // ActiveChoices.ConnRepList.
            foreach (var choice in ActiveChoices.ConnRepList)
            {
                c_connRepresentations.Add((EntityType)choice.ConnectorType, choice);
            }


            // Infrastructure is used only in the runtime realm; in the outline the flag is forced
            // off whatever the choices say.
            if (OUTLINE_REALM)
            {
                c_UsingAnyInfra = false;
            }
            else
            {
                c_UsingAnyInfra = ActiveChoices.InfraIncluded;
            }

            // getRelevantSoaScapeComposites reads c_soascapeApps outside the unrestricted outline,
            // so this order must stay.
            c_soascapeApps = getRelevantSoaScapeApps();
            c_soascapeComposites = getRelevantSoaScapeComposites();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="expChoices"></param>
        /// <param name="archiVersion"></param>
        /// <returns></returns>
        public static bool VerifyExportChoices(ArchiRepDef expChoices, out string findings, out bool canRemerge, VERSION archiVersion = VERSION.v3)
        {
            // Refuses version 2, subsets in the Realization realm, a subset whose realm differs
            // from the export realm, a runtime export whose domain differs from the subset's, and
            // applications-only runtime exports; each refusal sets canRemerge false. If all pass
            // and a model is loaded, the result of verifyAndCompareChoices decides and supplies
            // the findings.
            findings = "";

            if (archiVersion != VERSION.v3)
            {
                findings = "Only ArchiMate 3.1 allowed";
                canRemerge = false;
                return false;
            }
            //
            // apply additional checks
            //
            if (c_subsetDef.Selection != ExportSubset.None)
            {
                // A subset is tied to one realm; only Outline and Deployment subsets can be
                // exported.
                if (c_subsetDef.Realm == Realm.Realization)
                {
                    findings =  "Your subset selection contains components in the 'Realization' realm. Only 'Runtime' (Deploynent) and 'Functional' (Outline) are allowed.";
                    canRemerge = false;
                    return false;
                }
                // Example: Runtime true maps to Deployment, so a subset defined in the Outline
                // realm is refused here.
                if ((expChoices.Runtime ? Realm.Deployment : Realm.Outline) != c_subsetDef.Realm)
                {
                    findings = "Export definition realm (Runtime/Functional) is different from the realm of the subset you have defined";
                    canRemerge =false;
                    return false;
                }
                //
                // subset def with explicit SD choice AND the spec run OK, it must have been wize in its choice
                // verify that the choice is the same...
                //
                var relevantSd = SoaBrowser.GetServiceDomain(expChoices.ServiceDomain);
                // The domain is compared only for runtime exports; an outline export is not
                // checked against the subset's domain.
                if (expChoices.Runtime && relevantSd != c_subsetDef.ServiceDomain)
                {
                    findings = $"Export definition Service Domain ({expChoices.ServiceDomain}) is different " + 
                        $"from the service domain of the subset you have defined ({c_subsetDef.ServiceDomain.Name})";
                    canRemerge= false;
                    return false;
                }
            }
            // Applications-only exports skip services, connectors and infrastructure, which the
            // runtime realm is built around.
            if (expChoices.ExportApplicationsOnly() && expChoices.Runtime)
            {
                findings = "Exporting Applications only is NOT possible for a Runtime realm";
                canRemerge = false;
                return false;
            }
            canRemerge = true;

            // Without a loaded model there is no import history to compare against, so the checks
            // above are the whole verdict.
            if (!c_isLoaded)
            {
                return true;
            }
            // A model is loaded here, so verifyAndCompareChoices returns true; the equality flag
            // and difference are discarded and only its findings text is passed back.
            return verifyAndCompareChoices(expChoices, out _, out _, out findings);
        }

        /// <summary>
        ///   VERIFICATION PHASES OVER / overruled by IMPORTED CHOICES - client can rerun EXPORT
        /// </summary>
        /// <param name="expChoices"></param>
        /// <param name="definitionsEqual"></param>
        /// <param name="diff"></param>
        /// <param name="findings"></param>
        /// <returns></returns>
        private static bool verifyAndCompareChoices(ArchiRepDef newExportDef, out bool definitionsEqual, out ArchiRepDifference diff, out string findings)
        {
            // Returns false only when merge state exists without a loaded model, reported as an
            // internal error. Otherwise it compares ImportChoices with the new definition:
            // definitionsEqual and diff tell SaveXML and SaveCsvAll whether a re-merge is needed,
            // and findings describe the differences. With no ImportChoices the outputs keep their
            // defaults, so definitionsEqual is false and callers re-merge with the difference
            // created here.
            diff = new ArchiRepDifference(false);
            definitionsEqual = false;
            findings = "";

            if (!c_isLoaded)
            {
                if (c_isMerged)
                {
                    c_lastError = "Internal error, please close/re-open ArchiMate window or restart";
                    findings = c_lastError;
                    return false;
                }
                return true;
            }
            else if (ImportChoices == null)
            {
                return true;
            }
            // ArchiRepDef.Equals fills diff with the parts that differ, such as realm, domain or
            // the representation of a kind; reMergeAndSubset and the reMerge methods read those
            // parts.
            definitionsEqual = ImportChoices.Equals(newExportDef, out diff);
            
            // A surrogate import definition notes that only applications and business units came
            // from the model; the note is kept even when definitions are equal.
            if (ImportChoices.IsSurrogate())
            {
                findings = "Only Applications and Business Units have been imported";
            }
            if (!definitionsEqual)
            {
                // Appended after the surrogate note, so a difference alone begins with a line
                // break.
                findings += Environment.NewLine + ArchiRepDef.VerboseDifferences(diff);
            }   
            return true;
        }

        /// <summary>
        /// A merge or a previous run may have taken place, merge the realm/infra or view (subset) choices
        /// Delta realm class etc changes REQUIRE a re-match...
        /// delta infra - only ADDITIONS (new) or harmless BLANKED (delete host ref red line) 
        /// 
        /// There is no optimization for going from runtime to outline (e.g. removing host component)
        /// </summary>
        /// <param name="mergeChoice1"></param>
        /// <param name="mergeChoice2"></param>
        /// <returns></returns>
        private static bool reMergeAndSubset(ArchiRepDifference diff)
        {
            // Skips only when merged, the active definition is a surrogate and neither realm nor
            // domain changed; in that case the subset is not applied either. Otherwise each kind
            // is re-merged for the changed parts of diff, the subset is applied and relations are
            // rebuilt. c_isMerged is false while this runs and is set true only when every step
            // succeeds; an exception is logged and yields false.
            if (c_isMerged && ActiveChoices!.IsSurrogate() && !diff.Realm && !diff.Domain)
            {
                OutputLog.LOG("Re-merging is not needed", OutputLog.LOG_TYPE.APPEND);
                return true;
            }
            c_isMerged = false;
            try
            {
                // Business units come first, since relations from units to applications and
                // composites are built from their lists.
                remergeBusinessUnits(diff);

                // Applications and composites are only re-matched when realm or domain change; a
                // representation change of another kind keeps their matches.
                if (diff.Realm || diff.Domain)
                {
                    //
                    // intermediaries does not depend on realm, but is properly handled here as they
                    // are cited using links on a host, which may have changed...
                    //
                    if (!reMergeApps(diff))
                    {
                        return false;
                    }
                    if (!reMergeComposites(diff))
                    {
                        return false;
                    }
                }
                // Services handle their own representation change as well as realm and domain
                // changes.
                reMergeServices(diff);

                // connectors must be after app merge, as the connectors retrieved from soascape depend on the role of the app
                // in the service domain
                //
                reMergeConnectors(diff);

                // Intermediaries, endpoints and hosts each check their own part of diff and return
                // at once when nothing applies to them.
                reMergeIntermediaries(diff);
                reMergeEndpoints(diff);
                reMergeHosts(diff);

                // Subsetting runs after every kind has been re-merged and prunes the final matched
                // and new lists.
                if (c_subsetDef.Selection !=  ExportSubset.None)
                {
                    if (!applySubsetting())
                    {
                        return false;
                    }
                }
                // Relations are rebuilt last from the final element lists, replacing the previous
                // matched, new and invalidated relation lists.
                mergeRelations(false);
            }
            catch (Exception e)
            {
                OutputLog.PROCESS_EXCEPTION("Re-merge failed", e);
                return false;
            }
            c_isMerged = true;
            OutputLog.LOG_TIME("ArchiMate <-> SoaScape RE-MERGE completed.", OutputLog.LOG_TYPE.APPEND);
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="diff"></param>
        /// <returns></returns>
        private static bool remergeBusinessUnits(ArchiRepDifference diff)
        {
            // Only a change of the business unit representation triggers work. Then every previous
            // match is invalidated and flagged Representation_Change, and, if ownership is
            // included, every SoaScape business unit becomes a new element flagged
            // Added_By_Remerge; with ownership excluded no business unit elements remain.
            if (!diff.BusinessUnits)
            {
                return true;
            }
            c_invalidatedBusinessUnits.AddRange(c_matchedBusinessUnits);
            foreach(var invalidated in c_matchedBusinessUnits)
            {
                invalidated.Flags = invalidated.Flags | MergeFlags.Representation_Change;
            }
            c_matchedBusinessUnits = new List<ArchiElement>();
            c_newBusinessUnits = new List<ArchiElement>();

            if (ActiveChoices!.ApplRep.OwnershipIncluded)
            {
                var relevantComponentOwners = getRelevantSoaScapeBUs();
                foreach (var bu in relevantComponentOwners)
                {
                    // The empty ID marks the element as new; addGeneratedIds gives it one at
                    // export.
                    var newArchi = new ArchiBusinessUnit("", bu.ArchiName, bu.Description);
                    newArchi.Attach(bu);
                    newArchi.Flags = MergeFlags.Added_By_Remerge;
                    c_newBusinessUnits.Add(newArchi);
                }
            }
            return true;
        }
        private static bool reMergeHosts(ArchiRepDifference diff)
        {
            // Hosts depend only on realm and domain. On either change every matched host is
            // invalidated and all relevant hosts are recreated as new elements; earlier
            // invalidated hosts stay in the list because it is appended to.
            if (!diff.Domain && !diff.Realm)
            {
                return true;
            }
            c_invalidatedHosts.AddRange(c_matchedHosts);
            foreach (var invalidated in c_matchedHosts)
            {
                invalidated.Flags = invalidated.Flags | MergeFlags.Representation_Change;
            }
            c_matchedHosts = new List<ArchiElement>();
            c_newHosts = new List<ArchiElement>();
            var relevants = getRelevantSoaScapeHosts();
            foreach (var host in relevants)
            {
                var newHost = new ArchiHost("", host.ArchiName, host.Description);
                newHost.Attach(host);
                newHost.Flags = MergeFlags.Added_By_Remerge;
                c_newHosts.Add(newHost);
            }
            return true;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="diff"></param>
        /// <returns></returns>
        private static bool reMergeIntermediaries(ArchiRepDifference diff)
        {
            // Intermediaries are redone on their own representation change or on a realm or domain
            // change; every previous match is invalidated and every relevant intermediary becomes
            // a new element.
            if (!diff.Intermediaries && !diff.Realm && !diff.Domain)
            {
                return true;
            }
            c_invalidatedIntermediaries.AddRange(c_matchedIntermediaries);
            foreach (var invalidated in c_matchedIntermediaries)
            {
                invalidated.Flags = invalidated.Flags | MergeFlags.Representation_Change;
            }
            c_matchedIntermediaries = new List<ArchiElement>();
            c_newIntermediaries = new List<ArchiElement>();
            var relevants = getRelevantSoaScapeIntermediaries();
            foreach (var im in relevants)
            {
                var newIm = new ArchiIntermediary("", im.ArchiName, im.Description);
                newIm.Attach(im);
                newIm.Flags = MergeFlags.Added_By_Remerge;
                c_newIntermediaries.Add(newIm);
            }
            return true;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="diff"></param>
        /// <returns></returns>
        private static bool reMergeEndpoints(ArchiRepDifference diff)
        {
            // Endpoints are redone on their own representation change or on a realm or domain
            // change. In the outline realm getRelevantSoaScapeEndpoints returns nothing, so no
            // endpoints remain there.
            if (!diff.Endpoints && !diff.Domain && !diff.Realm)
            {
                return true;
            }
            c_invalidatedEndpoints.AddRange(c_matchedEndpoints);
            foreach (var invalidated in c_matchedEndpoints)
            {
                invalidated.Flags = invalidated.Flags | MergeFlags.Representation_Change;
            }
            c_matchedEndpoints = new List<ArchiElement>();
            c_newEndpoints = new List<ArchiElement>();


            var relevants = getRelevantSoaScapeEndpoints();
            foreach (var endpoint in relevants)
            {
                var newEndpoint = new ArchiEndpoint("", endpoint.ArchiName, endpoint.Description);
                newEndpoint.Attach(endpoint);
                newEndpoint.Flags = MergeFlags.Added_By_Remerge;
                c_newEndpoints.Add(newEndpoint);
            }
            return true;
        }
        private static bool reMergeConnectors(ArchiRepDifference diff)
        {
            // Three cases: a realm or domain change invalidates every match; a change limited to
            // some connector types invalidates the matches of those types and rebuilds new
            // elements for them; otherwise nothing happens. In the first two cases remergeConnList
            // re-checks the remaining matches against the relevant connectors, and any relevant
            // connector still without an element is added as new.
            var relevants = getRelevantSoaScapeConns();

            // Unlike the other kinds, the invalidated connector list is started afresh on each
            // call rather than appended to.
            c_invalidatedConnectors = new List<ArchiElement>();

            if (diff.Realm || diff.Domain)
            {
                // After a realm or domain change the matched list is emptied, so remergeConnList
                // below finds nothing to rematch and every relevant connector becomes new.
                c_invalidatedConnectors.AddRange(c_matchedConnectors);
                foreach (var invalidated in c_matchedConnectors)
                {
                    invalidated.Flags = invalidated.Flags | MergeFlags.Representation_Change;
                }
                c_newConnectors = new List<ArchiElement>();
                c_matchedConnectors = new List<ArchiElement>();
            }
            else if (diff.Connectors.Count > 0)
            {
                //
                // the general case - some connector NAMES has changed to a different type of connector,
                // or an application has turned out to produce a different type of connector.
                // the previous 'match' regroups the same names, the types are usually the same and all invalidated or added should
                // be noted as 'new', however for THIS type of change a more simple approach is to determine the elements which are either new or old
                // in response to the connector type
                //
                foreach (var ct in diff.Connectors)
                {
                    // Example: if diff.Connectors holds the queue type, every matched connector
                    // whose entity is of that type is invalidated.
                    c_invalidatedConnectors.AddRange(c_matchedConnectors.FindAll(ac => (ac as ArchiConnector).Connector.Type == ct));
                }
                foreach (var invalidated in c_invalidatedConnectors)
                {
                    // Removed from the matched list only after the invalidated list is complete,
                    // so the list being searched does not change during the searches above.
                    invalidated.Flags = invalidated.Flags | MergeFlags.Not_Matched_By_Remerge;
                    c_matchedConnectors.Remove(invalidated);
                }
                foreach (var ct in diff.Connectors)
                {
                    // New elements of the changed types are dropped so they are rebuilt below with
                    // the current representation.
                    c_newConnectors.RemoveAll(ac => (ac as ArchiConnector).Connector.Type == ct);
                }
                foreach (var conn in relevants)
                {
                    // A relevant connector that already has a matched or new element is skipped so
                    // it is not represented twice.
                    if (c_matchedConnectors.Find(ac => ac.Entity == conn) == null && c_newConnectors.Find(ac => ac.Entity == conn) == null)
                    {
                        var newConn = new ArchiConnector("", conn.ArchiName, conn.Description, (EntityType)conn.Type);
                        newConn.Attach(conn);
                        newConn.Flags = MergeFlags.Added_By_Remerge;
                        c_newConnectors.Add(newConn);
                    }
                }
            }
            else
            {
                // nothing to do
                return true;
            }
            // also in the connector types change scenario, matching does not take place unless the *invalidated* are matched...
            var rematched = new List<ArchiElement>();
            // remergeConnList fills these with the surviving matches and their SoaScape
            // connectors; matches without a counterpart join the invalidated list.
            var rematchedSoascapeEntities = new List<ConnectorEntity>();
            remergeConnList(relevants, rematched, rematchedSoascapeEntities);
            c_matchedConnectors = rematched;


            // Incorrect calculation of new - same checks as above...
            //
            foreach (var conn in relevants)
            {
                // A relevant connector neither rematched nor already among the new elements is
                // added, so connectors left without an element after rematching still get one.
                if (rematchedSoascapeEntities.Find(c => c.Connector == conn.Connector) == null && c_newConnectors.Find(ac => ac.Entity == conn) == null)
                {
                    var newConn = new ArchiConnector("", conn.ArchiName, conn.Description, (EntityType)conn.Type);
                    newConn.Attach(conn);
                    newConn.Flags = MergeFlags.Added_By_Remerge;
                    c_newConnectors.Add(newConn);
                }
            }
            return true;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="soaScapeConns"></param>
        /// <param name="rematched"></param>
        /// <param name="rematchedSoascapeEntities"></param>
        private static void remergeConnList(List<ConnectorEntity> soaScapeConns, List<ArchiElement> rematched, List<ConnectorEntity> rematchedSoascapeEntities)
        {
            // Rematches each matched element on its underlying Connector object. A hit reattaches
            // the element to the current SoaScape entity and takes the SoaScape name; a miss flags
            // it Not_Matched_By_Remerge and invalidates it.
            foreach (ArchiConnector archiConn in c_matchedConnectors)
            {
                var soaScapeConn = soaScapeConns.Find(a => a.Connector == archiConn.Connector.Connector);
                if (soaScapeConn == null)
                {
                    c_invalidatedConnectors.Add(archiConn);
                    archiConn.Flags = archiConn.Flags | MergeFlags.Not_Matched_By_Remerge;
                }
                else
                {
                    rematched.Add(archiConn);
                    archiConn.Attach(soaScapeConn);
                    archiConn.Name = soaScapeConn.ArchiName;
                    rematchedSoascapeEntities.Add(archiConn.Connector.Connector);
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="diff"></param>
        /// <returns></returns>
        private static bool reMergeApps(ArchiRepDifference diff)
        {
            // Rebuilds the new application list from scratch. Existing matches are checked by
            // remergeApplList; in-scope SoaScape applications that no surviving match stands for
            // are added as new elements flagged Added_By_Remerge.
            var rematched = new List<ArchiElement>();
            var rematchedSoascapeEntities = new List<ApplEntity>();
            var tentativeSoascapeEntities = new List<ApplEntity>();
            //
            // new any way, and any change in previously configured components, this can be regarded as 'invalid'
            //
            c_newApplications = new List<ArchiElement>();
            c_invalidatedApplications = new List<ArchiElement>();


            // match the APPLICATION set (No apps/composites is a new deployment diagram to reexport...)

            remergeApplList(rematched, c_invalidatedApplications, rematchedSoascapeEntities);

            // eliminate multiple matches...
            // typically c_matchedApplications is empty when this method is called - in a re-merge the original
            // imported elements holds the information ...
            c_matchedApplications = rematched;
            rematchedSoascapeEntities = rematchedSoascapeEntities.Distinct().ToList();

            //
            // get RELEVANT entities from SoaScape, add unmatched entities and repeated entities having multiple matches
            //
            foreach (var appl in rematchedSoascapeEntities)
            {
                var newArchi  = new ArchiApplication("", appl.ArchiName, appl.Description);
                newArchi.Attach(appl, c_propKeysOrdered);
                newArchi.Flags = MergeFlags.Remerge_Sibling;
                c_newApplications.Add(newArchi);
            }
            // An in-scope application is added only when neither the ambiguous list nor a
            // surviving match refers to it.
            foreach (var appl in c_soascapeApps)
            {
                if (rematchedSoascapeEntities.Find(a => a == appl) == null
                 && c_matchedApplications.Find(a => (ApplEntity)a.Entity == appl) == null)
                {
                    var newArchi = new ArchiApplication("", appl.ArchiName, appl.Description);
                    newArchi.Attach(appl, c_propKeysOrdered);
                    newArchi.Flags = MergeFlags.Added_By_Remerge;
                    c_newApplications.Add(newArchi);
                }
            }
            // Distinct drops repeated element references from both lists.
            c_newApplications = c_newApplications.Distinct().ToList();
            c_matchedApplications = c_matchedApplications.Distinct().ToList();
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="rematched"></param>
        /// <param name="invalidated"></param>
        /// <param name="tentative"></param>
        private static void remergeApplList(List<ArchiElement> rematched, List<ArchiElement> invalidated, List<ApplEntity> tentative)
        {
            // Compares each matched element's Application with the in-scope applications. No hit
            // invalidates it; one hit reattaches and renames it unless another element already
            // took that application; several hits, such as an application configured twice,
            // invalidate it. Example: elements A1 and A2 both resolving to application X leave A1
            // rematched and A2 invalidated with Multiple_Instances_Remerge, and X is logged. The
            // ambiguous list is cleared after logging.
            foreach (ArchiComponent archiApp in c_matchedApplications)
            {
                var found = c_soascapeApps.FindAll(a => a.Application == (archiApp as ArchiApplication)!.Application!.Application);
                if (found.Count == 0)
                {
                    // no match, is disabled
                    invalidated.Add(archiApp);
                    archiApp.Flags = archiApp.Flags | MergeFlags.Not_Matched_By_Remerge;
                }
                else if (found.Count == 1)
                {
                    if (rematched.Find(archiA => (archiA as ArchiApplication)!.Application!.Application == found[0].Application) != null)
                    {
                        // match, but to an already represented app - mark this one invalidated, add to tentative, after loop iteration 
                        // evaluate tentative...
                        //
                        invalidated.Add(archiApp);
                        archiApp.Flags = archiApp.Flags | MergeFlags.Multiple_Instances_Remerge;
                        tentative.Add(found[0]);
                    }
                    else
                    {
                        // match - remain legal
                        rematched.Add(archiApp);
                        archiApp.Attach(found[0]);
                        archiApp.Name = found[0].ArchiName;
                    }
                }
                else
                {
                    // e.g. an application has been configured twice
                    invalidated.Add(archiApp);
                    archiApp.Flags = archiApp.Flags | MergeFlags.Multiple_Instances_Remerge;
                    tentative.AddRange(found);
                }
            }
            if (tentative.Count > 0)
            {
                var diagnoses = string.Join(", ", tentative.ConvertAll(a => a.ArchiName));
                OutputLog.LOG("Matching not possible due to multiple APPLICATION instances:" + Environment.NewLine + diagnoses, OutputLog.LOG_TYPE.APPEND);
                tentative.Clear();
            }
        }

        /// <summary>
        /// duplicates the previous method - no common denominator 
        /// </summary>
        /// <param name="diff"></param>
        /// <returns></returns>
        private static bool reMergeComposites(ArchiRepDifference diff)
        {
            // Composites are rematched by reference to the in-scope composite entity; unmatched
            // ones are invalidated and flagged, and every in-scope composite with no rematched
            // element becomes a new element flagged Added_By_Remerge.
            var rematched = new List<ArchiElement>();
            var rematchedSoascapeEntities = new List<CompositeApplEntity>();
            var newComposites = new List<ArchiElement>();
            //
            // new any way, and any change in previously configured components, this can be regarded as 'invalid'
            //
            c_invalidatedComposites = new List<ArchiElement>();

            foreach (ArchiComposite archiComp in c_matchedComposites)
            {
                // Composites have no duplicate handling like applications: the first equal entity
                // is taken.
                var found = c_soascapeComposites.Find(c => c == archiComp.Composite);
                if (found == null)
                {
                    c_invalidatedComposites.Add(archiComp);
                    archiComp.Flags = archiComp.Flags | MergeFlags.Not_Matched_By_Remerge;
                }
                else
                {
                    archiComp.Attach(found);
                    rematched.Add(archiComp);
                }
            }
            // remove duplicate associations with an archi element
            //
            c_matchedComposites = rematched.Distinct().ToList();
            //
            // add all entitites that has no counterpart or is a duplicate
            //
            foreach (var composite in c_soascapeComposites)
            {
                if (rematched.Find(c => (c as ArchiComposite).Composite == composite) == null)
                {
                    var newArchi = new ArchiComposite("", composite.ArchiName, composite.Description);
                    newArchi.Attach(composite, c_propKeysOrdered);
                    newComposites.Add(newArchi);
                    newArchi.Flags = MergeFlags.Added_By_Remerge;
                }
            }
            c_newComposites = newComposites.Distinct().ToList();
            return true;
        }

        /// <summary>
        /// duplicates the previous method - no common denominator 
        /// </summary>
        /// <param name="diff"></param>
        /// <returns></returns>
        private static bool reMergeServices(ArchiRepDifference diff)
        {
            //
            //  if changes require representation change, all elements are rematched - handled below
            //
            if (diff.Services)
            {
                // A service representation change invalidates every match and recreates all
                // relevant services as new elements. Otherwise only a realm or domain change does
                // work: remergeServiceList rematches existing elements and uncovered services are
                // added as new.
                c_invalidatedServices.AddRange(c_matchedServices);
                foreach(var matched in c_matchedServices)
                    matched.Flags |= MergeFlags.Representation_Change;

                c_matchedServices = new List<ArchiElement>();
                //
                // any way, and any change in previously configured components, this can be regarded as 'new'
                //
                c_newServices = new List<ArchiElement>();
                //
                // simply add all relevant entitites
                //
                var entities = getRelevantSoaScapeSvcs().Cast<SoaEntity>().ToList();

                foreach (var service in entities)
                {
                    var newArchi = new ArchiService("", service.ArchiName, service.Description);
                    newArchi.Attach(service);
                    newArchi.Flags = MergeFlags.Added_By_Remerge;
                    c_newServices.Add(newArchi);
                }
                return true;
            }
            // Without a realm or domain change the relevant service set is the same, so existing
            // matches are kept.
            if (!diff.Realm && !diff.Domain)
            {
                //
                // servicedomain or realm can lead to new services being chosen - and it also entails re-match
                //
                return true;
            }
            var rematched = new List<ArchiElement>();
            var rematchedSoascapeEntities = new List<ServiceEntity>();
            c_newServices = new List<ArchiElement>();
            //
            // new any way, and any change in previously configured components, this can be regarded as 'new'
            //
            c_invalidatedServices = new List<ArchiElement>();


            // enforced services is a consolidated set - weed out archi services probes
            // that are not in the new enforced set...
            //
            var relevantSServices = getRelevantSoaScapeSvcs();

            // Works like remergeApplList, matching on the Service entity instead of the
            // application.
            remergeServiceList(relevantSServices, rematched, rematchedSoascapeEntities);

            // remove duplicate associations with an archi element (when ArchiService services are duplicated)
            //
            c_matchedServices = rematched;
            rematchedSoascapeEntities = rematchedSoascapeEntities.Distinct().ToList();

            foreach (var service in rematchedSoascapeEntities)
            {
                var newArchi = new ArchiService("", service.ArchiName, service.Description);
                newArchi.Attach(service);
                newArchi.Flags = MergeFlags.Remerge_Sibling;
                c_newServices.Add(newArchi);
            }

            //
            // get RELEVANT entities from SoaScape, add unmatched entities and repeated entities as duplicates
            //
            foreach (var service in relevantSServices)
            {
                // A relevant service is added only when no rematched element and no ambiguous
                // entry refer to it.
                if (rematchedSoascapeEntities.Find(s => s == service) == null && rematched.Find(s => (ServiceEntity)s.Entity == service) == null)
                {
                    var newArchi = new ArchiService("", service.ArchiName, service.Description);
                    newArchi.Attach(service);
                    newArchi.Flags = MergeFlags.Added_By_Remerge;
                    c_newServices.Add(newArchi);
                }
            }
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="rematched"></param>
        /// <param name="invalidated"></param>
        private static void remergeServiceList(List<ServiceEntity> soaScapeServices, List<ArchiElement> rematched, List<ServiceEntity> tentative)
        {
            // Compares each matched element's Service with the relevant services. No hit
            // invalidates it with Not_Matched_By_Remerge; one hit reattaches and renames it unless
            // another element already took it; several hits invalidate it with
            // Multiple_Instances_Remerge. Services from ambiguous cases are logged by name and
            // version and the list is cleared.
            foreach (ArchiService archiSrv in c_matchedServices)
            {
                var found = soaScapeServices.FindAll(a => a.Service == archiSrv.Service.Service);
                if (found.Count == 0)
                {
                    // no match, is disabled
                    c_invalidatedServices.Add(archiSrv);
                    archiSrv.Flags = archiSrv.Flags | MergeFlags.Not_Matched_By_Remerge;

                }
                else if (found.Count == 1)
                {
                    if (rematched.Find(archiS => (archiS as ArchiService)!.Service.Service == found[0].Service) != null)
                    {
                        // match, but to an already represented service - not good, repeated ArchiService is misleading
                        //
                        // re-evaluate tentative...
                        //
                        c_invalidatedServices.Add(archiSrv);
                        archiSrv.Flags = archiSrv.Flags | MergeFlags.Multiple_Instances_Remerge;
                        tentative.Add(found[0]);
                    }
                    else
                    {
                        // match - remain
                        rematched.Add(archiSrv);
                        archiSrv.Attach(found[0]);
                        archiSrv.Name = found[0].ArchiName;
                    }
                }
                else
                {
                    c_invalidatedServices.Add(archiSrv);
                    archiSrv.Flags = archiSrv.Flags | MergeFlags.Multiple_Instances_Remerge;
                    tentative.AddRange(found);
                }
            }
            if (tentative.Count > 0)
            {
                // on re-iteration, these are actually used and NOT matched - no need to do anything, they are not to be exported
                //
                var diagnoses = string.Join(", ", tentative.ConvertAll(s => s.NameAndVersion));
                OutputLog.LOG("Matching not possible due to multiple SERVICE instances:" + Environment.NewLine + diagnoses, OutputLog.LOG_TYPE.APPEND);
                tentative.Clear();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static bool SaveArchiDeleteCdsCSV(string filePath)
        {
            // Writes one line per unmatched endpoint, intermediary, service, connector and host,
            // with no header row; unmatched applications, composites and business units are not
            // written. Any exception is logged and yields false.
            try
            {
                FileInfo fileInfo = new(filePath);
                StreamWriter outStream = fileInfo.CreateText();
                OutputLog.LOG("Writing Archi 'delete' file: " + filePath, OutputLog.LOG_TYPE.APPEND);
                
                foreach (var elt in c_unmatchedEndpoints)
                {
                    writeDeleteLine(elt, outStream);
                }
                foreach (var elt in c_unmatchedIntermediaries)
                {
                    writeDeleteLine(elt, outStream);
                }
                foreach (var elt in c_unmatchedServices)
                {
                    writeDeleteLine(elt, outStream);
                }
                foreach (var elt in c_unmatchedConnectors)
                {
                    writeDeleteLine(elt, outStream);
                }
                foreach (var elt in c_unmatchedHosts)
                {
                    writeDeleteLine(elt, outStream);
                }
                outStream.Close();
                outStream.Dispose();
                return true;

            }
            catch (Exception e)
            {
                OutputLog.PROCESS_EXCEPTION("Saving Archi delete file", e);
                return false;
            }
        }

        private static void writeDeleteLine(ArchiElement elt, StreamWriter outStream)
        {
            // Fields are separated by a comma and a space: UUID "u1", ID "id-7", concept Host and
            // name "srv" give "u1, id-7, Host, srv".
            outStream.WriteLine(elt.UuidValue + ", " + elt.ID + ", " + elt.Concept.ToString() + ", " + elt.Name);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="exportDef"></param>
        /// <param name="archiVersion"></param>
        /// <returns></returns>
        public static bool SaveXML(string filePath, ArchiRepDef exportDef, VERSION archiVersion = VERSION.v3)
        {   
            // Exports into the model held in c_Xml: verify, apply the choices, merge if needed,
            // re-merge or subset if needed, remove discarded nodes, write property definitions and
            // the root indicator, replace matched element nodes, append new elements and
            // relations, then save to filePath. Any failure returns false with LastError set.
            string verificationMessage;
            bool definitionsEqual = true;
            // Also logs any findings, such as the surrogate note or the listed differences, before
            // acting on the verdict.
            var verified = verifyAndCompareChoices(exportDef, out definitionsEqual, out ArchiRepDifference diff, out verificationMessage);
            if (!string.IsNullOrWhiteSpace(verificationMessage))
            {
                OutputLog.LOG(verificationMessage, OutputLog.LOG_TYPE.APPEND);
            }
            if (!verified)
            {
                c_lastError = "Cannot export: " + verificationMessage;
                return false;
            }
            // we have some info, but have not yet propagated the choices to the rest of mergin/exporting
            //
            setParams4MergeAndExport(exportDef);

            // A previous merge is kept. Otherwise initCleanAndMerge drops the imported data and
            // merges against a fresh empty model, so every in-scope SoaScape entity is exported as
            // new.
            if (!c_isMerged)
            {
                // last call to merge or the last prepasration of a new export (e.g. cleared due to newXml)
                //
                initCleanAndMerge();
            }
            // initCleanAndMerge can fail without setting IsMerged; the export stops then.
            if (!IsMerged)
            {
                c_lastError = "Internal error! Re-load the ArchiMate model!";
                return false;
            }
            // When ImportChoices was null at verification, definitionsEqual is false, so this also
            // runs with the difference object created before comparing.
            if (!definitionsEqual || c_subsetDef.Selection != ExportSubset.None)
            {
                // signal that we need a remerge, but clean out previous info and lasttime flag...
                //
                if (!reMergeAndSubset(diff))
                {
                    c_lastError = "Cannot export: re-merge or subsetting failed";
                    return false;
                }
            }
            bool success = true;
            try
            {
                // Nodes of unmatched and invalidated elements leave the XML before anything is
                // written.
                eliminateUnmatched();
                eliminateInvalidated();

                ArchiProperty? indicatorProperty = null;
                ArchiProperty? uuidProperty = null; 

                //
                // if noexport, dont do this 'tagging' - property to be avoided even if optionally defined (NoExport flag processed later on)
                //
                if (!ActiveChoices.NoExport())  
                {
                    // Both are found by name among the residue properties or created with a fresh
                    // ID and added to the residue, so they are written with the definitions below
                    // when merged properties exist.
                    indicatorProperty = getIndicatorProperty();
                    uuidProperty = getUuidProperty();
                }

                // if the complete subset results in an empty Archi exchange file, that is the way it is.
                // a request should not add elements to the chosen subset, which means that an empty export could occure.
                //
                XmlDocument xmlDoc = c_Xml!.ModelXml;
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                XmlElement root = xmlDoc.DocumentElement!;

                string ns = root.NamespaceURI;
                // XPath needs a prefix bound to the document's default namespace; "ns" is the
                // prefix in every query below.
                nsmgr.AddNamespace("ns", ns);

                // New items that already have IDs were appended by an earlier export in this
                // session; their nodes go first, then addGeneratedIds gives every new item a fresh
                // ID.
                removeWrittenNewItems();
                addGeneratedIds();

                if (c_mergedProperties.Count > 0)
                {
                    string propsNodeName = $"ns:{PropGroupNode}";
                    var props = root.SelectSingleNode(propsNodeName, nsmgr) as XmlElement;
                    // With no property definitions group yet, one is created right after the
                    // organizations node, or else after relationships, or else after elements, the
                    // first of these found.
                    if (props == null)
                    {
                        //
                        // <props> are to be added immediatly after any of the following mandatory group nodes had this node been specified

                        var grpNode = root.SelectSingleNode("ns:organizations", nsmgr);
                        if (grpNode == null)
                        {
                            grpNode = root.SelectSingleNode("ns:relationships", nsmgr);
                            if (grpNode == null)
                            {
                                grpNode = root.SelectSingleNode("ns:elements", nsmgr);
                                if (grpNode == null)
                                {
                                    // we must have a group node (else invalid xml node!)
                                    throw new Exception($"Internal error. Missing '{PropGroupNode}' node AND ALL group nodes!");
                                }
                            }
                        }
                        // still a SEQENCE (specificly) node in archi version 3.x
                        //
                        propsNodeName = PropGroupNode;
                        // Created in the namespace of the group node's parent, the root, so it is
                        // in the model namespace.
                        props = xmlDoc.CreateElement(propsNodeName, grpNode.ParentNode!.NamespaceURI);
                        root.InsertAfter(props, grpNode);
                    }
                    //
                    // since we use SDF.Entity.SetProperty() - which retains exact Name and value - in previous import we must be sure that
                    // no precious properties are not lost after this oprtation - dele the whole set and inject into memory, then save everything...
                    //
                    props.IsEmpty = true;

                    // Setting IsEmpty removed every existing definition. They are rewritten sorted
                    // by ID: residue first into a SortedDictionary, then merged ones added, where
                    // Add throws if an ID is in both. Example: "propid-10" sorts before
                    // "propid-2".
                    var propOut = new SortedDictionary<string, ArchiProperty>(c_importResidueProperties);
                    c_mergedProperties.ToList().ForEach(x => propOut.Add(x.Key, x.Value));

                    foreach (var propDef in propOut.Values)
                    {
                        props.AppendChild(propDef.AsXmlNode(xmlDoc, nsmgr));
                    }
                }

                //
                // add/update the indicator 'root' property
                //
                if (!ActiveChoices.NoExport())  
                {
                    // The active choices are stored as JSON in the indicator property on the model
                    // root.
                    ensureRootProperty(xmlDoc, root!, nsmgr, indicatorProperty, ActiveChoices.ToJSON());
                }

                //
                // update existing elements -------------------------------------
                //
                var elts = root.SelectSingleNode("ns:elements", nsmgr);
                // Matched element nodes are replaced inside the elements group, so a model without
                // it is refused.
                if (elts == null)
                {
                    throw new Exception("Missing <elements> element!");
                }

                // Each matched element rebuilds its node and replaces the one found by its XPath;
                // an element whose node is missing is only logged.
                foreach (var bu in c_matchedBusinessUnits)
                {
                    updateXmlElement((ArchiBusinessUnit)bu, xmlDoc, elts, nsmgr, indicatorProperty, uuidProperty);
                }
                foreach (var component in c_matchedApplications)
                {
                    updateXmlElement((ArchiApplication)component, xmlDoc, elts, nsmgr, indicatorProperty, uuidProperty);
                }
                foreach (var composite in c_matchedComposites)
                {
                    updateXmlElement((ArchiComposite)composite, xmlDoc, elts, nsmgr, indicatorProperty, uuidProperty);
                }
                // Applications-only exports leave services, endpoints, connectors, intermediaries
                // and hosts untouched.
                if (!ActiveChoices.ExportApplicationsOnly())
                {
                    foreach (var svc in c_matchedServices)
                    {
                        updateXmlElement((ArchiService)svc, xmlDoc, elts, nsmgr, indicatorProperty, uuidProperty);
                    }
                    foreach (var endpoint in c_matchedEndpoints)
                    {
                        updateXmlElement((ArchiEndpoint)endpoint, xmlDoc, elts, nsmgr, indicatorProperty, uuidProperty);
                    }
                    foreach (var connector in c_matchedConnectors)
                    {
                        updateXmlElement((ArchiConnector)connector, xmlDoc, elts, nsmgr, indicatorProperty, uuidProperty);
                    }
                    foreach (var intermediary in c_matchedIntermediaries)
                    {
                        updateXmlElement((ArchiIntermediary)intermediary, xmlDoc, elts, nsmgr, indicatorProperty, uuidProperty);
                    }
                    foreach (var host in c_matchedHosts)
                    {
                        updateXmlElement((ArchiHost)host, xmlDoc, elts, nsmgr, indicatorProperty, uuidProperty);
                    }
                }
                // New elements are appended at the end of the elements group, in kind order.
                foreach (var bu in c_newBusinessUnits)
                {
                    elts.AppendChild(bu.AsXmlNode(xmlDoc, nsmgr, indicatorProperty, uuidProperty));
                }
                foreach (var component in c_newApplications)
                {
                    elts.AppendChild(component.AsXmlNode(xmlDoc, nsmgr, indicatorProperty, uuidProperty));
                }
                foreach (var component in c_newComposites)
                {
                    elts.AppendChild(component.AsXmlNode(xmlDoc, nsmgr, indicatorProperty, uuidProperty));
                }
                if (!ActiveChoices.ExportApplicationsOnly())
                {
                    foreach (var svc in c_newServices)
                    {
                            elts.AppendChild(svc.AsXmlNode(xmlDoc, nsmgr, indicatorProperty, uuidProperty));
                    }

                    foreach (var endpoint in c_newEndpoints)
                    {
                        elts.AppendChild(endpoint.AsXmlNode(xmlDoc, nsmgr, indicatorProperty, uuidProperty));
                    }
                    foreach (var conn in c_newConnectors)
                    {
                        elts.AppendChild(conn.AsXmlNode(xmlDoc, nsmgr, indicatorProperty, uuidProperty));
                    }
                    foreach (var im in c_newIntermediaries)
                    {
                        elts.AppendChild(im.AsXmlNode(xmlDoc, nsmgr, indicatorProperty, uuidProperty));
                    }
                    foreach(var host in c_newHosts)
                    {
                        elts.AppendChild(host.AsXmlNode(xmlDoc, nsmgr, indicatorProperty, uuidProperty));
                    }
                }
                // Matched relations are updated by ArchimateXml; new relations are appended to the
                // relationships group.
                c_Xml.UpdateXmlRelationships(c_matchedRelations, indicatorProperty);
                var newRelations = root.SelectSingleNode("ns:relationships", nsmgr);

                foreach(var rel in c_newRelations)
                {
                    newRelations.AppendChild(rel.AsXmlNode(xmlDoc, nsmgr, indicatorProperty));
                }
                xmlDoc.Save(filePath);
                return success;
            }
            catch(Exception e)
            {
                success = false;
                c_lastError = OutputLog.PROCESS_EXCEPTION("Internal error in saving ArchiMate XML", e);
                return false;
            }

        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private static bool applySubsetting()
        {
            // Prunes the matched and new lists of applications, composites, services and
            // connectors to the subset; in the runtime realm also hosts and endpoints. Any
            // exception sets LastError and returns false.
            try
            {
                var subsetApps = c_subsetDef.Applications.ConvertAll(a => (SoaEntity)a);
                // Composites come from the subset applications, so a composite is in the subset
                // only if one of its applications is; applications without a composite give nulls,
                // removed below.
                var subsetComposites = c_subsetDef.Applications.ConvertAll(a => (SoaEntity)a.Composite).Distinct().ToList();
                // composites can use empty ArchiDef
                //
                subsetComposites.RemoveAll(c => c == null);

                var subsetServices = c_subsetDef.Services.Cast<SoaEntity>().ToList();
                var subsetConnectors = c_subsetDef.Connectors.Cast<SoaEntity>().ToList();

                subsetEntities(subsetApps, c_matchedApplications, c_newApplications, c_invalidatedApplications);
                subsetEntities(subsetComposites, c_matchedComposites, c_newComposites, c_invalidatedComposites);
                subsetEntities(subsetServices, c_matchedServices, c_newServices, c_invalidatedServices);
                subsetEntities(subsetConnectors, c_matchedConnectors, c_newConnectors, c_invalidatedConnectors);

                // Hosts and endpoints exist only in the runtime realm.
                if (ActiveChoices!.Runtime)
                {
                    // to determine the relevant set of hosts to export, the applications and the intermediaries must be consulted...
                    //
                    var subsetHosts = c_subsetDef.Applications.ConvertAll(a => (SoaEntity)a.Host);
                    // Intermediary hosts are taken from all relevant intermediaries, not only
                    // those tied to subset entities.
                    var imHosts = getRelevantSoaScapeIntermediaries().ConvertAll(a => (SoaEntity)a.Host);
                    
                    subsetHosts.RemoveAll(h => h == null);
                    imHosts.RemoveAll(h => h == null);
                    //
                    // merge
                    //
                    subsetHosts.AddRange(imHosts);
                    // Example: two subset applications on host H and an intermediary on H leave H
                    // once.
                    subsetHosts = subsetHosts.Distinct().ToList();

                    // it follows that the subset can result in an empty set of endpoints...
                    //
                    var endpoints = new List<SoaEntity>();
                    // Endpoints are those of the subset services; a subset without services leaves
                    // no endpoints.
                    foreach (var service in c_subsetDef.Services)
                    {
                        endpoints.AddRange(service.Endpoints);
                    }
                    subsetEntities(subsetHosts, c_matchedHosts, c_newHosts, c_invalidatedHosts);
                    subsetEntities(endpoints, c_matchedEndpoints, c_newEndpoints, c_invalidatedEndpoints);
                }
                return true;
            }
            catch (Exception e)
            {
                c_lastError = OutputLog.PROCESS_EXCEPTION("Error processing subset", e);
                return false; 
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="allSubsetEntities"></param>
        /// <param name="allOriginalElts"></param>
        /// <param name="allNewElts"></param>
        /// <param name="allInvalidatedElts"></param>
        private static void subsetEntities(List<SoaEntity> explicitSubset, List<ArchiElement> matched, List<ArchiElement> newElts, List<ArchiElement> invalidated)
        {
            //
            // entities that has been defined in soascape (the subset) but not matched in an archi import are considered explicit new entities - from client/soascape
            // 
            if ((c_subsetDef.Selection & ExportSubset.Merged) != ExportSubset.Merged)
            {
                //
                // keep the matched elements in the new subset only, discard the other ones...
                //
                var toRemove = new List<ArchiElement>();
                // Without the Merged flag, matched elements outside the subset are flagged
                // Discarded_By_Subsetting and moved to invalidated. With the Selected flag, new
                // elements outside the subset are dropped; without it every new element is
                // dropped. Example: Selected alone keeps matched A inside, invalidates matched B
                // outside, drops new C outside and keeps new D inside; Merged alone keeps every
                // match and drops all new ones.
                foreach (var elt in matched)
                {
                    if (!explicitSubset.Contains(elt.Entity))
                    {
                        toRemove.Add(elt);
                        elt.Flags = elt.Flags | MergeFlags.Discarded_By_Subsetting;
                    }
                }
                // Removed after the loop, since a list cannot change while it is enumerated.
                matched.RemoveAll(e => toRemove.Contains(e));
                invalidated.AddRange(toRemove);
            }
            if ((c_subsetDef.Selection & ExportSubset.Selected) == ExportSubset.Selected)
            {
                newElts.RemoveAll(e => !explicitSubset.Contains(e.Entity));
            }
            else
            {
                newElts.Clear();
            }
        }
        
        /// <summary>
        /// 
        /// </summary>
        private static void eliminateUnmatched()
        {
            // Removes the nodes of unmatched business units, endpoints, intermediaries, services,
            // connectors and hosts from the model; each non-empty list is logged with its count.
            string msgSuffix = " (not matched in merge).";
            if (c_unmatchedBusinessUnits.Count > 0)
            {
                discardElements(c_unmatchedBusinessUnits, "Business Units" + msgSuffix);
            }
            if (c_unmatchedEndpoints.Count > 0)
            {
                discardElements(c_unmatchedEndpoints, "Endpoints" + msgSuffix);
            }
            if (c_unmatchedIntermediaries.Count > 0)
            {
                discardElements(c_unmatchedIntermediaries, "Intermediaries" + msgSuffix);
            }
            if (c_unmatchedServices.Count > 0)
            {
                discardElements(c_unmatchedServices, "APIs" + msgSuffix);
            }
            if (c_unmatchedConnectors.Count > 0)
            {
                discardElements(c_unmatchedConnectors, "Connectors" + msgSuffix);
            }
            if (c_unmatchedHosts.Count > 0)
            {
                discardElements(c_unmatchedHosts, "Hosts" + msgSuffix);
            }
        }
        /// <summary>
        /// 
        /// </summary>
        private static void eliminateInvalidated()
        {
            // Removes the nodes of every invalidated kind, applications and composites included;
            // each non-empty list is logged with its count.
            string msgSuffix = " (invalidated in re-merge).";
            if (c_invalidatedApplications.Count > 0)
            {
                discardElements(c_invalidatedApplications, "Applications" + msgSuffix);
            }
            if (c_invalidatedComposites.Count > 0)
            {
                discardElements(c_invalidatedComposites, "Composite Applications" + msgSuffix);
            }
            if (c_invalidatedBusinessUnits.Count > 0)
            {
                discardElements(c_invalidatedBusinessUnits, "Business Units" + msgSuffix);
            }
            if (c_invalidatedEndpoints.Count > 0)
            {
                discardElements(c_invalidatedEndpoints, "Endpoints" + msgSuffix);
            }
            if (c_invalidatedIntermediaries.Count > 0)
            {
                discardElements(c_invalidatedIntermediaries, "Intermediaries" + msgSuffix);
            }
            if (c_invalidatedServices.Count > 0)
            {
                discardElements(c_invalidatedServices, "APIs" + msgSuffix);
            }
            if (c_invalidatedConnectors.Count > 0)
            {
                discardElements(c_invalidatedConnectors, "Connectors" + msgSuffix);
            }
            if (c_invalidatedHosts.Count > 0)
            {
                discardElements(c_invalidatedHosts, "Hosts" + msgSuffix);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="toDelete"></param>
        /// <param name="toLog"></param>
        private static void discardElements(List<ArchiElement> toDelete, string toLog)
        {
            if (!string.IsNullOrWhiteSpace(toLog))
            {
                OutputLog.LOG_TIME("Discarding " + toDelete.Count.ToString() + " elements representing " + toLog, OutputLog.LOG_TYPE.APPEND);
            }
            // Distinct passes an element listed twice, for example after two re-merges appended it
            // twice, only once.
            c_Xml!.RemoveElementsFromXML(toDelete.Distinct().ToList());
        }

        /// <summary>
        /// New elements and relations that already carry an ID were written by an earlier export;
        /// their nodes are taken out so they are not written twice.
        /// </summary>
        private static void removeWrittenNewItems()
        {
            var written = new List<ArchiElement>();
            foreach (var newElts in new[] { c_newBusinessUnits, c_newApplications, c_newComposites, c_newServices, c_newEndpoints, c_newIntermediaries, c_newConnectors, c_newHosts })
            {
                // An empty ID marks an item never written; only items that already have an ID are
                // removed.
                written.AddRange(newElts.FindAll(e => !string.IsNullOrEmpty(e.ID)));
            }
            if (written.Count > 0)
            {
                c_Xml!.RemoveElementsFromXML(written);
            }
            var writtenRelations = c_newRelations.FindAll(r => !string.IsNullOrEmpty(r.ID));
            if (writtenRelations.Count > 0)
            {
                c_Xml!.RemoveRelationsFromXML(writtenRelations);
            }
        }

        
        /// <summary>
        /// Ensures that we have properties, identified by name, with a given value. Called at export
        /// </summary>
        /// <param name="propNodeName"></param>
        /// <param name="propName"></param>
        /// <param name="propValue"></param>
        /// <returns></returns>
        private static void ensureRootProperty(XmlDocument doc, XmlElement root, XmlNamespaceManager nsMgr, ArchiProperty indicatorProperty, string propValue)
        {
            // The name node is the insertion anchor when the root has no documentation.
            var nameNode = root.SelectSingleNode("ns:" + NameNode, nsMgr);
            //
            //  root properties come after the name and documentation nodes
            //
            XmlElement? eltPropNode = root.SelectSingleNode("ns:properties", nsMgr) as XmlElement;
            if (eltPropNode == null)
            {
                // With no properties node yet, one is created just after the name and documentation
                // nodes and the indicator is placed in it.
                eltPropNode = doc.CreateElement("", "properties", doc.DocumentElement!.NamespaceURI);
                var docNodes = root.SelectNodes("ns:documentation", nsMgr);
                // The anchor is the last documentation node, else the name node; if both are
                // missing InsertAfter gets null and places the node first.
                root!.InsertAfter(eltPropNode, docNodes != null && docNodes.Count > 0 ? docNodes[docNodes.Count - 1] : nameNode);
                ArchimateXml.AppendPropertyToXml(doc, eltPropNode, indicatorProperty!.ID, propValue);
            }
            else
            {
                // Example: with v3 and indicator ID "propid-5" this selects
                // ns:property[@propertyDefinitionRef='propid-5'].
                string indicatorXpath = $"ns:property[@{PropRefAttr}='{indicatorProperty.ID}']";

                XmlNode? existingNode = eltPropNode.SelectSingleNode(indicatorXpath, nsMgr);
                //
                // replace the value (best practice, as  could possibly change from runtime to design mode on reexport...)
                //
                if (existingNode != null)
                {
                    // Removed and re-appended, so the indicator ends up last among the root
                    // properties.
                    eltPropNode.RemoveChild(existingNode);
                }
                ArchimateXml.AppendPropertyToXml(doc, eltPropNode, indicatorProperty.ID, propValue);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private static ArchiProperty getIndicatorProperty()
        {
            // If an import file has been processed the property may already have been specified and an 'id' is provided.
            // Otherwise... there can be no id present, and one must the generated...
            //
            var list = c_importResidueProperties.Where((p) => p.Value.Name.Equals(SoaScapePropertyName)).ToList(); 
            // The first residue property with the indicator name is reused. Otherwise a new
            // definition with the next property ID is created and added to the residue, so
            // repeated calls return the same property.
            if (list.Count > 0)
            {
                return list[0].Value;
            }
            var idValue = getNextpropertyId(out int propidValue);
            var newProperty = new ArchiProperty(idValue, SoaScapePropertyName, propidValue);
            c_importResidueProperties.Add(idValue, newProperty);
            return newProperty;
        }

        private static ArchiProperty getUuidProperty()
        {
            // If an import file has been processed the property may already have been specified and an 'id' is provided.
            // Otherwise... there can be no id present, and one must the generated...
            //
            var list = c_importResidueProperties.Where((p) => p.Value.Name.Equals(UuidPropertyName)).ToList();
            // Same lookup as getIndicatorProperty, for the UUID property name.
            if (list.Count > 0)
            {
                return list[0].Value;
            }
            var idValue = getNextpropertyId(out int propidValue);
            var newProperty = new ArchiProperty(idValue, UuidPropertyName, propidValue);
            c_importResidueProperties.Add(idValue, newProperty);
            return newProperty;
        }

        /// <summary>
        /// store all id in archimate format; <id-value> 
        /// retain - seek in archi xml with xpath; <relationship identifier="id-013E20FD443F4B2CAB8B819A5F704B11" source="id-05ECC36DE69D4BCC81326DD402A5D57F" target="id-DA4A37146CE24EC0A2FCBC688874F91B" xsi:type="Serving" />
        /// </summary>
        /// <param name="archiRel"></param>
        /// <param name="doc"></param>
        /// <param name="relNode"></param>
        /// <param name="nsMgr"></param>
        private static void updateXmlRelationship(ArchiRelation archiRel, XmlDocument doc, XmlNode relNode, XmlNamespaceManager nsMgr, ArchiProperty? indicatorProp = null)
        {
            // Builds the replacement node first, then swaps it for the node the relation's XPath
            // selects under relNode; a missing node is logged as a warning and left alone.
            var newNode = archiRel.AsXmlNode(doc, nsMgr, indicatorProp);
            var toReplace = relNode.SelectSingleNode(archiRel.XPath(), nsMgr);

            if (toReplace == null)
            {
                OutputLog.LOG("Cannot find the relationship: >>" + archiRel.ToString() + "<< in the original XML", OutputLog.LOG_TYPE.WARNING);
                return;
            }
            relNode.ReplaceChild(newNode, toReplace);
        }
        private static void updateXmlElement(ArchiElement archiElement, XmlDocument doc, XmlNode eltNode, XmlNamespaceManager nsMgr, ArchiProperty? indicatorProp = null, ArchiProperty? uuidProp = null)
        {
            // Same as updateXmlRelationship for elements; the element's new node carries the
            // indicator and UUID properties.
            var newNode = archiElement.AsXmlNode(doc, nsMgr, indicatorProp, uuidProp);
            var toReplace = eltNode.SelectSingleNode(archiElement.XPath(), nsMgr);

            if (toReplace == null)
            {
                OutputLog.LOG("Updating >> Cannot find the element: >>" + archiElement.ToString() + "<< in the original XML", OutputLog.LOG_TYPE.WARNING);
                return;
            }
            eltNode.ReplaceChild(newNode, toReplace);
        }

        private static string[] orderedPropKeys4SoaScape()
        {
            // Each merged property is placed at the position of its name in
            // ApplEntity.ArchiPropertiesNames. Example: names [Owner, Status] with merged
            // {propid-3: Status, propid-4: Owner} give [propid-4, propid-3]. A merged name missing
            // from the list throws, so this runs before mergeProperties adds the exportable
            // properties.
            var propsInOrder = ApplEntity.ArchiPropertiesNames;
            var orderedArray = new string[propsInOrder.Count];

            //
            // create a set that matches the list of property names (above) OR exception
            //
            foreach (var pair in c_mergedProperties)
            {
                var indexInOrderedList = -1;
                for (int index = 0; index < propsInOrder.Count; index++)
                {
                    if (propsInOrder[index].Equals(pair.Value.Name))
                    {
                        indexInOrderedList = index;
                        break;
                    }
                }
                if (indexInOrderedList >= 0)
                {
                    orderedArray[indexInOrderedList] = pair.Key;
                }
                else
                {
                    throw new Exception("Internal error in ArchiMate exchange code - properties not merged!");
                }
            }
            return orderedArray;
            //
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static bool LoadXml(string fileName)
        {
            // Resets import state, then parses the file; on success ImportChoices holds the
            // choices the file records. The ProcessModelFromXml overloads need the c_Xml created
            // here.
            if (!File.Exists(fileName))
            {
                c_lastError = "File does not exist: " + fileName;
                return false;
            }
            initializeBase();
            c_Xml = new ArchimateXml();
            if (!c_Xml.LoadModelFromXmlFile(fileName, out ArchiRepDef repDef))
            {
                c_lastError = c_Xml.LastError;
                return false;
            }
            ImportChoices = repDef;
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="repDef"></param>
        /// <returns></returns>
        public static bool ProcessModelFromXml(string fileName, ArchiRepDef repDef)
        {
            // Replaces the choices read by LoadXml with repDef before processing.
            ImportChoices = repDef;
            return doProcessModelFromXml(fileName);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="useUuids"></param>
        /// <param name="useBuOwnership"></param>
        /// <returns></returns>
        public static bool ProcessModelFromXml(string fileName, bool useUuIds, bool useBuOwnership)
        {
            // Adjusts the choices read by LoadXml, so LoadXml must have succeeded first.
            ImportChoices!.SetIgnoreUuid(!useUuIds);
            ImportChoices.ApplRep.OwnershipIncluded = useBuOwnership;

            return doProcessModelFromXml(fileName);
        }

        /// <summary>
        /// The common code to operate on thje choice that is defined in ImportChoices
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private static bool doProcessModelFromXml(string fileName)
        {
            // c_Xml reads the model with the import choices; a failure copies its LastError.
            if (!c_Xml!.ProcessModelFromXml(fileName, ImportChoices!))
            {
                c_lastError = c_Xml.LastError;
                return false;
            }
            //
            // interpret the Xml TO Archi simple c_imported /  structures
            //
            c_importedProperties = c_Xml.Properties;
            c_importedApplications = c_Xml.ArchiApplications;
            c_importedComposites = c_Xml.ArchiComposites;
            c_importedServices = c_Xml.ArchiServices;
            c_importedBusinessUnits = c_Xml.ArchiBusinessUnits;
            c_importedEndpoints  = c_Xml.ArchiEndpoints;
            c_importedIntermediaries = c_Xml.ArchiIntermediaries;
            c_importedConnectors = c_Xml.ArchiConnectors;
            c_importedHosts = c_Xml.ArchiHosts;
            c_importedRelations = c_Xml.ArchiRelations;
            // After logging, c_isLoaded is set, the definition returned by ImportChoices.Spawn()
            // becomes active, and merge runs with the UUID and ownership settings of the active
            // choices.
            logImported();
            //
            // apply the specified options/choices based on the known data IN SPAWN - clients change ImportChoices to better suit the
            // actual soaScape model
            c_isLoaded = true;
            //
            // helper function to set the most appropropriate representation from the set of relatively hidden booleans...
            //
            setParams4MergeAndExport(ImportChoices!.Spawn());
            //
            // take the actual property definitions as imported and make them conceptually compatible with SoaScape. (replace, add, remove)
            //
            return merge(!ActiveChoices!.GetIgnoreUuid(), ActiveChoices!.ApplRep.OwnershipIncluded);
        }
        //
        // test
        //
        private static void logImported()
        {
            // Logs how many elements of each kind, relations and properties were imported.
            OutputLog.LOG("Imported elements (that correspond to SoaScape entities): " + TallyImportedElements().ToString(), OutputLog.LOG_TYPE.APPEND);
            var list = new StringBuilder("");

            list.Append("   Applications: " + c_importedApplications.Count.ToString());
            list.Append(", CompositeApplication: " + c_importedComposites.Count.ToString());
            list.Append(", BusinessUnits: " + c_importedBusinessUnits.Count.ToString());
            list.Append(", APIs: " + c_importedServices.Count.ToString());
            list.Append(", Connectors: " + c_importedConnectors.Count.ToString());
            list.Append(", API Endpoints: " + c_importedEndpoints.Count.ToString());
            list.Append(", Intermediaries: " + c_importedIntermediaries.Count.ToString());
            list.Append(", Hosts: " + c_importedHosts.Count.ToString());

            OutputLog.LOG(list.ToString(), OutputLog.LOG_TYPE.APPEND);

            OutputLog.LOG("Their imported relationships:" + c_importedRelations.Count.ToString() +
                ", imported properties: " + c_importedProperties.Count.ToString() +
                ", residue properties: " + c_importResidueProperties.Count.ToString(), OutputLog.LOG_TYPE.APPEND);

        }
        /// <summary>
        /// Sums the sizes of the eight imported element lists.
        /// </summary>
        public static int TallyImportedElements()
        {
            return listsTally(new IList[] { c_importedApplications, c_importedComposites, c_importedBusinessUnits, c_importedServices, c_importedConnectors, c_importedEndpoints, c_importedIntermediaries, c_importedHosts });
        }

        public static int TallyMatchedElements()
        {   
            return listsTally(new IList[] { c_matchedApplications, c_matchedComposites, c_matchedBusinessUnits, c_matchedServices, c_matchedConnectors, c_matchedEndpoints, c_matchedIntermediaries, c_matchedHosts });
        }
        public static int TallyUnmatchedElements()
        {
            return listsTally(new IList[] { c_unmatchedApplications, c_unmatchedComposites, c_unmatchedBusinessUnits, c_unmatchedServices, c_unmatchedConnectors, c_unmatchedEndpoints, c_unmatchedIntermediaries, c_unmatchedHosts });
        }
        public static int TallyNewElements()
        {
            return listsTally(new IList[] { c_newApplications, c_newComposites, c_newBusinessUnits, c_newServices, c_newConnectors, c_newEndpoints, c_newIntermediaries, c_newHosts});
        }
        public static int TallyInvalidatedElements()
        {
            return listsTally(new IList[] { c_invalidatedBusinessUnits, c_invalidatedServices, c_invalidatedConnectors,
                        c_invalidatedEndpoints, c_invalidatedHosts, c_invalidatedIntermediaries, c_invalidatedApplications, c_invalidatedComposites });
        }
        private static int listsTally(IList[] allLists)
        {
            // Example: lists of 3, 0 and 2 entries give 5.
            return allLists.Aggregate(0, (total, next) => total += next.Count);
        }
        /// <summary>
        /// Each access builds a new dictionary over the current lists; a dictionary taken before a
        /// re-merge keeps the replaced lists. Applications and composites are in the component
        /// variants.
        /// </summary>
        public static Dictionary<EntityType, List<ArchiElement>> MatchedElements
            => new()
            {
                { EntityType.BusinessUnit , c_matchedBusinessUnits},
                { EntityType.API , c_matchedServices},
                { EntityType.AnyConnector , c_matchedConnectors},
                { EntityType.Endpoint , c_matchedEndpoints},
                { EntityType.Host , c_matchedHosts},
                { EntityType.Intermediary , c_matchedIntermediaries}
            };

        public static Dictionary<EntityType, List<ArchiElement>> MatchedComponentElements
            => new()
            {
                { EntityType.Application , c_matchedApplications},
                { EntityType.CompositeApplication , c_matchedComposites}
            };

        public static Dictionary<EntityType, List<ArchiElement>> UnmatchedElements
            => new()
            {
                { EntityType.BusinessUnit , c_unmatchedBusinessUnits},
                { EntityType.API , c_unmatchedServices},
                { EntityType.AnyConnector , c_unmatchedConnectors},
                { EntityType.Endpoint , c_unmatchedEndpoints},
                { EntityType.Host , c_unmatchedHosts},
                { EntityType.Intermediary , c_unmatchedIntermediaries}
            };
        public static Dictionary<EntityType, List<ArchiElement>> UnmatchedComponentElements
            => new()
            {
                { EntityType.Application , c_unmatchedApplications},
                { EntityType.CompositeApplication , c_unmatchedComposites}
            };

        public static Dictionary<EntityType, List<ArchiElement>> NewElements
            => new()
            {
                { EntityType.BusinessUnit , c_newBusinessUnits},
                { EntityType.API , c_newServices},
                { EntityType.AnyConnector , c_newConnectors},
                { EntityType.Endpoint , c_newEndpoints},
                { EntityType.Host , c_newHosts},
                { EntityType.Intermediary , c_newIntermediaries}
            };

        public static Dictionary<EntityType, List<ArchiElement>> NewComponentElements
            => new()
            {
                { EntityType.Application , c_newApplications},
                { EntityType.CompositeApplication , c_newComposites}
            };

        public static Dictionary<EntityType, List<ArchiElement>> InvalidatedElements
            => new()
            {
                { EntityType.BusinessUnit , c_invalidatedBusinessUnits},
                { EntityType.API , c_invalidatedServices},
                { EntityType.AnyConnector , c_invalidatedConnectors},
                { EntityType.Endpoint , c_invalidatedEndpoints},
                { EntityType.Host , c_invalidatedHosts},
                { EntityType.Intermediary , c_invalidatedIntermediaries}
            };

        public static Dictionary<EntityType, List<ArchiElement>> InvalidatedComponentElements
            => new()
            {
                { EntityType.Application , c_invalidatedApplications},
                { EntityType.CompositeApplication , c_invalidatedComposites}
            };

        public static Dictionary<string, ArchiProperty> MergedProperties => c_mergedProperties;

        public static List<ArchiRelation> MatchedRelations => c_matchedRelations;
        public static List<ArchiRelation> NewRelations => c_newRelations;
        public static List<ArchiRelation> InvalidatedRelations => c_invalidatedRelations;
        /// <summary>
        /// Only applications without an owner; composites without one are not exposed.
        /// </summary>
        public static List<ArchiElement> ComponentsWithoutOwner => c_appsWithoutOwner;
        
        public static bool IsMerged => c_isMerged;
        public static bool IsLoaded => c_isLoaded;

        /// <summary>
        /// Sets the ArchiMate version used for export
        /// </summary>
        public static void SetVersion(VERSION archiVersion)
        {
            // MayChangeExportVersion tells whether a change is still allowed.
            VER = archiVersion;
        }

        /// <summary>
        /// For this, ImportChoices are not available - defualt spawn will be a surrogate
        /// </summary>
        /// <param name="archiVersion"></param>
        /// <returns></returns>
        public static bool BuildCleanArchiFromSoaScape(VERSION archiVersion)
        {
            // Starts from an empty model with no import: clears import state, empties the merge
            // lists and properties, builds a blank model and resets the subset. No merge runs, so
            // the first export merges; returns true.
            VER = archiVersion;
            initializeBase();
            initializeElts4Merge();
            initializeProps4Merge();
            //
            c_matchedRelations = new List<ArchiRelation>();
            c_newRelations = new List<ArchiRelation>();
            getEmptyXml();
            c_subsetDef = new ArchiSubsetDef(ExportSubset.None);
            return true;
        }

        /// <summary>
        /// Implies a non-surrogate import history, SD from SoaScape or explicit choice
        /// </summary>
        /// <returns></returns>
        private static bool initCleanAndMerge()
        {
            // Discards import state and the loaded model, builds an empty one and merges; callers
            // set ActiveChoices first.
            initializeBase();
            initializeElts4Merge();
            initializeProps4Merge();
            //
            c_matchedRelations = new List<ArchiRelation>();
            c_newRelations = new List<ArchiRelation>();
            getEmptyXml();

            return merge(!ActiveChoices!.GetIgnoreUuid(), ActiveChoices!.ApplRep.OwnershipIncluded);
        }

        private static void getEmptyXml()
        {
            // The blank model carries the home organization's name and a generation note with the
            // current time.
            c_Xml = new ArchimateXml();
            c_Xml.LoadEmptyModel(SoaBrowser.HomeOrganization.Name, ApplEntity.HasAddOnProperties, "Generated by SoaScape Reconciler",
                        "Exported from SoaScape Reconciler on " + DateTime.Now.ToString(CultureInfo.CurrentCulture), VER );
            // The empty model is the loaded one, so a clean merge stays usable for later exports.
            c_isLoaded = true;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private static bool merge(bool useUuid, bool useBuOwnership)
        {
            // Properties go first because component Attach uses c_propKeysOrdered; relations come
            // last because they are derived from the element lists.
            c_isMerged = false;
            OutputLog.LOG_TIME("ArchiMate <-> SoaScape MERGE started.", OutputLog.LOG_TYPE.APPEND);
            if (!mergeProperties())
            {
                return false;
            }
            if (!mergeElements(useUuid, useBuOwnership))
            {
                return false;
            }
            //
            // previous c_matchedRelations or c_importedRelations NOT erased, but not to be exported...
            //
            if (!mergeRelations())
            {
                return false;
            }

            c_isMerged = true;
            OutputLog.LOG_TIME("ArchiMate <-> SoaScape MERGE completed.", OutputLog.LOG_TYPE.APPEND);
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private static bool mergeElements(bool useUuid, bool useBuOwnership)
        {
            try
            {
                OutputLog.LOG("   MERGE ArchiMate Elements started.", OutputLog.LOG_TYPE.APPEND);

                // Every list is replaced here.
                initializeElts4Merge();

                // Business units come first; component ownership matching and relation building
                // use them.
                mergeBusinessUnits(useUuid);
                mergeApplications(useUuid, useBuOwnership);
                mergeComposites(useUuid, useBuOwnership);

                if (!ActiveChoices!.ExportApplicationsOnly())
                {
                    mergeServices(useUuid);
                    mergeConnectors(useUuid);
                    //
                    if (ActiveChoices!.Runtime)
                    {
                        // Endpoints, intermediaries and hosts are merged only in the runtime realm
                        // and only when included.
                        if (ActiveChoices!.ApiRep.EndpointsIncluded)
                        {
                            mergeEndpoints(useUuid);
                        }
                        if (ActiveChoices!.IntermediariesIncluded)
                        {
                            mergeIntermediaries(useUuid);
                        }
                        if (ActiveChoices!.InfraIncluded)
                        {
                            mergeHosts(useUuid);
                        }
                    }
                }
                // When matching by name, an ApplicationComponent may have been read as the wrong
                // kind. Unmatched composites named like an in-scope application become matched
                // applications, unmatched applications named like a composite become matched
                // composites, relations are rerouted and a same-named new element is dropped.
                if (ActiveChoices!.GetIgnoreUuid() || ActiveChoices.IsSurrogate())
                {
                    //
                    // This is NOT the best refactoring as it is question if higher level of naming precision mst be adpated?
                    // Export/import things related to realization ALSO has to be refactored to UUID semantics...
                    //
                    var appsFoundAsComposites = new Dictionary<ArchiApplication, CompositeApplEntity>();
                    var compositesFoundAsApps = new Dictionary<ArchiComposite, ApplEntity>();

                    foreach (ArchiComposite archiComp in c_unmatchedComposites)
                    {
                        var soaScapeApp = c_soascapeApps.Find(a => a.Name.Equals(archiComp.Name));
                        if (soaScapeApp != null)
                        {
                            compositesFoundAsApps.Add(archiComp, soaScapeApp);
                        }
                    }
                    // Converted in a separate loop, since the unmatched list cannot change while
                    // enumerated.
                    foreach (var pair in compositesFoundAsApps)
                    {
                        var newArchiApp = pair.Key.ToApplication();
                        newArchiApp.ModifiedByMerge = true;
                        newArchiApp.Attach(pair.Value, c_propKeysOrdered);
                        c_unmatchedComposites.Remove(pair.Key);
                        c_matchedApplications.Add(newArchiApp);
                        OutputLog.LOG("ApplicationComponent initially recognized as a SoaScape Composite is identified to be an Application", OutputLog.LOG_TYPE.APPEND);

                        var removeArchiApp = c_newApplications.Find(a => a.Name.Equals(newArchiApp.Name));
                        if (removeArchiApp != null)
                        {
                            c_newApplications.Remove(removeArchiApp);
                        }

                        // Imported relations pointing at the old element now point at the
                        // converted one, so addMatchedOrNew finds them by reference.
                        rerouteRelations(pair.Key, newArchiApp);
                    }

                    foreach (ArchiApplication archiApp in c_unmatchedApplications)
                    {
                        var soaScapeComp = c_soascapeComposites.Find(c => c.Name.Equals(archiApp.Name));
                        if (soaScapeComp != null)
                        {
                            appsFoundAsComposites.Add(archiApp, soaScapeComp);
                        }
                    }
                    foreach (var pair in appsFoundAsComposites)
                    {   
                        var newArchiComp = pair.Key.ToComposite();
                        newArchiComp.ModifiedByMerge = true;
                        newArchiComp.Attach(pair.Value, c_propKeysOrdered);
                        c_unmatchedApplications.Remove(pair.Key);
                        c_matchedComposites.Add(newArchiComp);
                        OutputLog.LOG("ApplicationComponent initially recognized as a SoaScape Application is identified to be a Composite", OutputLog.LOG_TYPE.APPEND);

                        var removeArchiComp = c_newComposites.Find(c => c.Name.Equals(newArchiComp.Name));
                        if (removeArchiComp != null)
                        {
                            c_newComposites.Remove(removeArchiComp);
                        }

                        rerouteRelations(pair.Key, newArchiComp);
                    }
                   
                }

                OutputLog.LOG("   MERGE ArchiMate Elements completed.", OutputLog.LOG_TYPE.APPEND);
            }
            catch (Exception e)
            {
                c_lastError = OutputLog.PROCESS_EXCEPTION("Error in 'mergeElements' of ArchiReconciler", e);
                return false;
            }
            return true;
        }

        private static void rerouteRelations(ArchiElement fromElt, ArchiElement toElt)
        {
            // Reference comparison; the imported relation is changed in place.
            foreach (ArchiRelation archiRel in c_importedRelations)
            {
                if (fromElt == archiRel.Target)
                {
                    archiRel.ReplaceTarget(toElt);
                }
                if (fromElt == archiRel.Source)
                {
                    archiRel.ReplaceSource(toElt);
                }
            }
        }

        private static bool mergeProperties()
        {
            try
            {
                // Two passes: application property names in fixed order, reusing an imported
                // definition of the same name or numbering a new one; then each entity class's
                // exportable properties not yet present. Claimed imported definitions leave the
                // residue.
                OutputLog.LOG("   MERGE ArchiMate Properties started.", OutputLog.LOG_TYPE.APPEND);

                ensureInternalPropertiesInfo();

                // in the same order as they were exported by Archi ......... perpetuates this order!
                var orderedPropNames = ApplEntity.ArchiPropertiesNames;
                initializeProps4Merge();
                var importedPropertyValues = c_importedProperties.Values.ToList();

                foreach (var propName in orderedPropNames)
                {
                    // Example: imported {propid-2: Owner} with names [Owner, Status]: Owner reuses
                    // propid-2 and leaves the residue, Status gets the next ID from
                    // UniqueIdProvider.
                    var onePropsSameName = importedPropertyValues.Find(p => p.Name.Equals(propName));
                    if (onePropsSameName == null)
                    {
                        var id = getNextpropertyId(out int numericPart);
                        c_mergedProperties.Add(id, new ArchiProperty(id, propName, numericPart));
                    }
                    else
                    {
                        c_mergedProperties.Add(onePropsSameName.ID, onePropsSameName);
                        c_importResidueProperties.Remove(onePropsSameName.ID);
                    }
                }
                // Built before the second pass adds names the application list lacks.
                c_propKeysOrdered = orderedPropKeys4SoaScape();

                // compensate for alternative (internal) property names, and capitalization/NameChecker may have been 'fixed'...
                //
                var newInternalExportables = new Dictionary<string, ArchiProperty>();

                foreach (var exportablesThisConcept in ExportablePropertiesInfo)
                {
                    if (exportablesThisConcept != null && exportablesThisConcept.Count != 0)
                    {
                        foreach (var propInfo in exportablesThisConcept)
                        {
                            var onePropsSameName = importedPropertyValues.Find(p => p.Name.Equals(propInfo.Name));
                            if (onePropsSameName == null)
                            {
                                // newInternalExportables keeps a name shared by several classes to
                                // one definition.
                                if (!newInternalExportables.TryGetValue(propInfo.Name, out var newInternalProp))
                                {
                                    var newId = getNextpropertyId(out int numericPart);
                                    newInternalProp = new ArchiProperty(newId, propInfo.Name, numericPart);
                                    c_mergedProperties.Add(newId, newInternalProp);
                                    newInternalExportables.Add(propInfo.Name, newInternalProp);
                                    OutputLog.LOG("Internal property created - added to c_mergedProperties! >> " + newInternalProp.ToString(), OutputLog.LOG_TYPE.APPEND);
                                }
                                else
                                {
                                    OutputLog.LOG("Internal property found and NOT added to c_mergedProperties! >> " + newInternalProp.ToString(), OutputLog.LOG_TYPE.APPEND);
                                }
                            }
                            else
                            {
                                // Already present when the first pass or an earlier class took it;
                                // this is only logged.
                                if (c_mergedProperties.ContainsKey(onePropsSameName.ID))
                                {
                                    OutputLog.LOG("--Internal property  merge error - already found when adding to c_mergedProperties! >> " + onePropsSameName.ToString(), OutputLog.LOG_TYPE.APPEND);
                                    if (c_mergedProperties[onePropsSameName.ID] != onePropsSameName)
                                    {
                                        OutputLog.LOG("-- Internal property  merge error - different property found when failed to add to c_mergedProperties! >> " +
                                                       c_mergedProperties[onePropsSameName.ID].ToString(), OutputLog.LOG_TYPE.APPEND);
                                    }
                                }
                                else
                                {
                                    c_mergedProperties.Add(onePropsSameName.ID, onePropsSameName);
                                    OutputLog.LOG("Internal property NOT found and added to c_mergedProperties! >> " + onePropsSameName.ToString(), OutputLog.LOG_TYPE.APPEND); 
                                }
                                
                                // Removal fails when an earlier pass already removed it; this is
                                // only logged.
                                if (!c_importResidueProperties.Remove(onePropsSameName.ID))
                                {
                                    OutputLog.LOG("--Property merge error - removing from c_importResidueProperties! >> " + onePropsSameName.ToString(), OutputLog.LOG_TYPE.APPEND);
                                }
                            }
                        }
                    }
                }
                ExportablePropKeysOrdered = orderedExportablePropKeys();
                OutputLog.LOG("   MERGE ArchiMate Properties completed.", OutputLog.LOG_TYPE.APPEND);
            }
            catch (Exception e)
            {
                c_lastError = OutputLog.PROCESS_EXCEPTION( "Error in 'mergeProperties' of ArchiReconciler", e);
                return false;
            }
            return true;
        }

        private static bool ensureInternalPropertiesInfo()
        {
            // Built once. Sized to the largest EntityType value plus one so it can be indexed by
            // the enum value; only the Endpoint, Application and API slots are filled. Example: a
            // largest value of 12 gives 13 slots.
            if (ExportablePropertiesInfo == null)
            {
                var largest = Enum.GetValues(typeof(EntityType)).Cast<int>().Max();
                var concepts = new List<PropertyInfo>[largest + 1];

                for (int i = 0; i <= largest; i++)
                {
                    concepts[i] = null;
                }
                concepts[(int)EntityType.Endpoint] = Entity.GetExportableProperties(typeof(EndpointEntity), Exportable.ArchiMate);
                concepts[(int)EntityType.Application] = Entity.GetExportableProperties(typeof(ApplEntity), Exportable.ArchiMate);
                concepts[(int)EntityType.API] = Entity.GetExportableProperties(typeof(ServiceEntity), Exportable.ArchiMate);

                ExportablePropertiesInfo = concepts.ToArray();
            }
            return true;
        }

        private static string[][] orderedExportablePropKeys()
        {
            // For each filled slot, the IDs of its properties in the same order. A name without a
            // merged definition throws KeyNotFoundException, so this runs after mergeProperties.
            // For two definitions with one name, the later in enumeration wins.
            var numConcepts = ExportablePropertiesInfo.Length;
            var result = new string[numConcepts][];

            //
            // create a set that matches the list of property names (above) OR exception
            //
            var propNameToId = new Dictionary<string, string>();

            foreach (var pair in c_mergedProperties)
            {
                propNameToId[pair.Value.Name] = pair.Key;
            }
            for (int conceptNo = 0; conceptNo < numConcepts; conceptNo++)
            {
                if (ExportablePropertiesInfo[conceptNo] != null)
                {
                    var propsInOrder = ExportablePropertiesInfo[conceptNo];
                    int numProperties = propsInOrder.Count;
                    List<string> propList = new List<string>(numProperties);

                    for (int ix = 0; ix < numProperties; ix++)
                    {
                        propList.Add(propNameToId[propsInOrder[ix].Name]);
                    }
                    result[conceptNo] = propList.ToArray();
                }
                else
                {
                    result[conceptNo] = null;
                }
            }
            return result;
            //
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private static string getNextpropertyId(out int id)
        {
            //
            id = UniqueIdProvider.GetNextPropId();
            // Example: a numeric part of 17 gives "propid-17".
            return (VER == VERSION.v3 ? "propid-" : "propid-") + id.ToString();
        }

        /// <summary>
        /// Application and composites are phrased in different terms for Archi, but are handled jointly in SoaScape
        /// </summary>
        /// <param name="useUuid"></param>
        private static void mergeApplications(bool useUuid, bool useBuOwnership)
        {
            // One sided partial function application...

            var componentList = c_soascapeApps.Cast<ComponentEntity>().ToList<ComponentEntity>();
            // Cast to ComponentEntity so mergeComponents2 serves applications and composites
            // alike; its results replace the application lists.
            mergeComponents2(useUuid, useBuOwnership, c_importedApplications, componentList, out c_matchedApplications, out c_unmatchedApplications, out c_newApplications, out c_appsWithoutOwner);
        }
        private static void mergeComposites(bool useUuid, bool useBuOwnership)
        {
            // One sided partial function application...
            var componentList = c_soascapeComposites.Cast<ComponentEntity>().ToList<ComponentEntity>();
            // Its results replace the composite lists.
            mergeComponents2(useUuid, useBuOwnership, c_importedComposites, componentList, out c_matchedComposites, out c_unmatchedComposites, out c_newComposites, out c_compositesWithoutOwner);
        }

        private static void mergeBusinessUnits(bool useUuid)
        {
            // Every SoaScape business unit is a candidate, whatever the realm or domain.
            var boList = SoaBrowser.AllBusinessUnits.Cast<SoaEntity>().ToList<SoaEntity>();
            mergeOtherElements2(useUuid, EntityType.BusinessUnit, c_importedBusinessUnits, boList, out c_matchedBusinessUnits, out c_unmatchedBusinessUnits, out c_newBusinessUnits);
        }

        private static void mergeServices(bool useUuid)
        {
            // Relevant services depend on realm and domain.
            var serviceList = getRelevantSoaScapeSvcs().Cast<SoaEntity>().ToList<SoaEntity>();

            mergeOtherElements2(useUuid, EntityType.API, c_importedServices, serviceList, out c_matchedServices, out c_unmatchedServices, out c_newServices);
        }

        /// <summary>
        /// Imported connectors are merged under AnyConnector; new ones get their entity's connector
        /// type.
        /// </summary>
        private static void mergeConnectors(bool useUuid)
        {
            var connList = getRelevantSoaScapeConns().Cast<SoaEntity>().ToList<SoaEntity>();

            // imported connectors given different naming previously - but structure shold have propagated.
            //
            mergeOtherElements2(useUuid, EntityType.AnyConnector, c_importedConnectors, connList, out c_matchedConnectors, out c_unmatchedConnectors, out c_newConnectors);
        }
        private static void mergeEndpoints(bool useUuid)
        {
            // Called only in the runtime realm with endpoints included.
            var epList = getRelevantSoaScapeEndpoints().Cast<SoaEntity>().ToList<SoaEntity>();

            mergeOtherElements2(useUuid, EntityType.Endpoint, c_importedEndpoints, epList, out c_matchedEndpoints, out c_unmatchedEndpoints, out c_newEndpoints);
        }
        private static void mergeHosts(bool useUuid)
        {
            // Called only in the runtime realm with infrastructure included.
            var list = getRelevantSoaScapeHosts().Cast<SoaEntity>().ToList<SoaEntity>();

            mergeOtherElements2(useUuid, EntityType.Host, c_importedHosts, list, out c_matchedHosts, out c_unmatchedHosts, out c_newHosts);
        }
        private static void mergeIntermediaries(bool useUuid)
        {
            // Called only in the runtime realm with intermediaries included.
            var list = getRelevantSoaScapeIntermediaries().Cast<SoaEntity>().ToList<SoaEntity>();

            mergeOtherElements2(useUuid, EntityType.Intermediary, c_importedIntermediaries, list, out c_matchedIntermediaries, out c_unmatchedIntermediaries, out c_newIntermediaries);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="useUuid"></param>
        /// <param name="useBuOwnership"></param>
        /// <param name="imported"></param>
        /// <param name="soaScapeComponents"></param>
        /// <param name="matched"></param>
        /// <param name="unmatched"></param>
        /// <param name="added"></param>
        /// <param name="noOwner"></param>

        private static void mergeComponents2(bool useUuid, bool useBuOwnership, List<ArchiComponent> imported, List<ComponentEntity> soaScapeComponents,
                    out List<ArchiElement> matched, out List<ArchiElement> unmatched, out List<ArchiElement> added, out List<ArchiElement> noOwner)
        {
            // By UUID, compared case-insensitively; with ownership, an imported component without
            // owner is unmatched and listed as ownerless, else name and business unit must agree;
            // else by name. SoaScape names are trimmed, imported ones are not. Example: " Billing"
            // matches imported "Billing". The first hit wins.
            matched = new List<ArchiElement>();
            unmatched = new List<ArchiElement>();
            added = new List<ArchiElement>();
            noOwner = new List<ArchiElement>();
            
            // Failed matches are flagged with the mode used; ownerless ones are not.
            var flags = useUuid ? MergeFlags.Not_Matched_By_Uuid : MergeFlags.Not_Matched_By_Name;
            var matchedInSoaScape = new List<ComponentEntity>();

            foreach (var archiComp in imported)
            {
                ComponentEntity? soaScapeMatch;
                //
                // this is the matching algorithm - based on c_soaScapeApps and the imported list - all imported elements referring to applications or composites
                //
                if (useUuid)
                {
                    soaScapeMatch = soaScapeComponents.Find(a => string.Equals(a!.Uuid, archiComp.UuidValue, StringComparison.OrdinalIgnoreCase));
                }
                else if (useBuOwnership)
                {
                    // if we have a SoaScape/SDEF import, the connection of an application component to an owner is NORMAL (from an Archi perespective) and if the imported component is unrelated to business actor
                    // then it is ignored - otherwise it is to be considered as a MISMATCH even if the name is the same...
                    //
                    if (archiComp.ArchiOwner == null)
                    {
                        OutputLog.LOG("Imported ArchiMate Application Component: " + archiComp + " is not associated with a BusinessActor (owner).", OutputLog.LOG_TYPE.APPEND);
                        noOwner.Add(archiComp);
                        unmatched.Add(archiComp);
                        continue;
                    }
                    else
                    {
                        soaScapeMatch = soaScapeComponents.Find(a => a.Name.Trim().Equals(archiComp.Name) && a.BusinessUnit == archiComp.ArchiOwner.BusinessUnit);
                    }
                }
                else
                {
                    soaScapeMatch = soaScapeComponents.Find(a => a.Name.Trim().Equals(archiComp.Name));
                }
                if (soaScapeMatch == null)
                {
                    unmatched.Add(archiComp);
                    archiComp.Flags = archiComp.Flags | flags;
                    OutputLog.LOG("Imported ArchiMate Application Component: " + archiComp.Name + " not known in SoaScape!", OutputLog.LOG_TYPE.APPEND);
                }
                else
                {
                    // Attach lines the component's properties up with c_propKeysOrdered.
                    archiComp.Attach(soaScapeMatch, c_propKeysOrdered);
                    matched.Add(archiComp);
                    archiComp.ModifiedByMerge = true;
                    
                    matchedInSoaScape.Add(soaScapeMatch);
                }
            }

            // ----------------------- ArchiMate Elements not matched - signal that a new element must be added (with properties and id) in EXPORT AS ARCHIMATE
            foreach (var compEntity in soaScapeComponents)
            {
                // A SoaScape component without a match becomes new unless an unmatched imported
                // element has its UUID, or its name (and owner unit with ownership).
                if (!matchedInSoaScape.Contains(compEntity))
                {
                    // has not yet been encounterd, but could be matched
                    if (useUuid)
                    {
                        if (unmatched.Find(a => string.Equals(a.UuidValue, compEntity.Uuid, StringComparison.OrdinalIgnoreCase)) != null)
                        {
                            // represented in the unmatched list
                            continue;
                        }
                    }
                    else if (useBuOwnership)
                    {
                        if (unmatched.Find(a => compEntity.Name.Equals(a.Name) && (a as ArchiComponent)!.ArchiOwner!.BusinessUnit == compEntity.BusinessUnit) != null)
                        {
                            // represented in the unmatched list
                            continue;
                        }
                    }
                    else if (unmatched.Find(a => compEntity.Name.Equals(a.Name)) != null)
                    {
                        // represented in the unmatched list
                        continue;
                    }
                    //
                    // define a new archi element
                    ArchiComponent? archiComp;
                    // Exact type check: an ApplEntity becomes an application element, any other
                    // component a composite.
                    if (compEntity.GetType() == typeof(ApplEntity))
                    {
                        archiComp = new ArchiApplication("", (compEntity as ApplEntity)!.ArchiName, compEntity.Description);
                        archiComp.Attach(compEntity, c_propKeysOrdered);
                    }
                    else
                    {
                        archiComp = new ArchiComposite("", compEntity.ArchiName, compEntity.Description);
                        archiComp.Attach(compEntity, c_propKeysOrdered);
                    }
                    added.Add(archiComp);
                }
            }
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="useUuid"></param>
        /// <param name="importEntityType"></param>
        /// <param name="importedElements"></param>
        /// <param name="soaEntities"></param>
        /// <param name="matched"></param>
        /// <param name="unmatched"></param>
        /// <param name="added"></param>
        private static void mergeOtherElements2(bool useUuid, EntityType entityType, List<ArchiElement> importedElements, List<SoaEntity> soaEntities, 
                                         out List<ArchiElement> matched, out List<ArchiElement> unmatched, out List<ArchiElement> added)
        {
            // Like mergeComponents2 for other kinds: matched by UUID or by trimmed ArchiName
            // against the imported name. Unmatched imported elements are logged but not flagged,
            // and a SoaScape entity without a match becomes a new element of the kind entityType
            // names.
            matched = new List<ArchiElement>();
            unmatched = new List<ArchiElement>();
            added = new List<ArchiElement>();

            var matchedEntities = new List<SoaEntity>();
            foreach (var archiElt in importedElements)
            {
                SoaEntity? soaScapeElt;
                if (useUuid)
                {
                    soaScapeElt = soaEntities.Find(a => string.Equals(a!.Uuid, archiElt.UuidValue, StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    // Permissive mapping to SoaEntity/ArchiElt  this will map imported archi elts with entities which may have been automatically renamed
                    // from names *in* Archi, that are desirable in SoaScape for exactness of 'tracking information'

                    soaScapeElt = soaEntities.Find(a => a.ArchiName.Trim().Equals(archiElt.Name));
                    if (soaScapeElt != null)
                    {
                        // ModifiedByMerge is set only for name matches.
                        archiElt.ModifiedByMerge = true;
                    }
                }
                
                if (soaScapeElt == null)
                {
                    unmatched.Add(archiElt);
                    OutputLog.LOG("Imported ArchiMate element: " + archiElt.Name + ", ID =" +
                        archiElt.ID + $" representing {archiElt.Concept.ToString()} not known in SoaScape!", OutputLog.LOG_TYPE.APPEND);
                }
                else
                {
                    archiElt.Attach(soaScapeElt);
                    matched.Add(archiElt);
                    matchedEntities.Add(soaScapeElt);
                }
            }

            // ----------------------- ArchiMate Elements not matched - signal that a new element must be added (with properties and id) in EXPORT AS ARCHIMATE
            foreach (var entity in soaEntities)
            {
                if (!matchedEntities.Contains(entity))
                {
                    // has not yet been encounterd, but could be matched
                    ArchiElement? archiElt = null;
                    if (useUuid)
                    {
                        // Skipped when a matched element already has this UUID or name.
                        if (matched.Find(a => string.Equals(a.UuidValue, entity.Uuid, StringComparison.OrdinalIgnoreCase)) != null)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if (matched.Find(a => entity.ArchiName.Equals(a.Name)) != null)
                        {
                            // represented in the matched list
                            continue;
                        }
                    }

                    // Every connector type maps to an ArchiConnector with the entity's own type;
                    // any other type leaves archiElt null and nothing is added.
                    switch (entityType)
                    {
                        case EntityType.API:
                            archiElt = new ArchiService("", entity.ArchiName, entity.Description);
                            break;
                        case EntityType.BusinessUnit:
                            archiElt = new ArchiBusinessUnit("", entity.ArchiName, entity.Description);
                            break;
                        case EntityType.Intermediary:
                            archiElt = new ArchiIntermediary("", entity.ArchiName, entity.Description);
                            break;
                        case EntityType.Host:
                            archiElt = new ArchiHost("", entity.ArchiName, entity.Description);
                            break;
                        case EntityType.Endpoint:
                            archiElt = new ArchiEndpoint("", entity.ArchiName, entity.Description);
                            break;
                        case EntityType.Queue or EntityType.Topic or EntityType.FileConnector or EntityType.DbConnector or EntityType.OtherConnector or EntityType.AnyConnector:
                            var conn = (entity as ConnectorEntity)!;
                            archiElt = new ArchiConnector("", entity.ArchiName, entity.Description, (EntityType)conn.Type);
                            break;
                    }
                    if (archiElt != null)
                    {
                        archiElt.Attach(entity);
                        added.Add(archiElt);
                    }
                }
            }
        }


        /// <summary>
        /// The application components and composite applications that should be considered when
        /// matching apps agains.
        /// </summary>
        /// <returns></returns>
        private static List<ApplEntity> getRelevantSoaScapeApps()
        {
            // Runtime: applications deployed in the service domain. Outline with a domain:
            // applications deployed in it. Outline without a domain: every application.
            if (!OUTLINE_REALM)  // RUNTIME
            {
                return c_serviceDomain!.DeployedApplications;
            }
            // else OUTLINE
            //
            if (OUTLINE_RESTRICTED)
            {
                return SoaBrowser.AllApplications.FindAll(a => a.IsDeployedInDomain(c_serviceDomain!));
            }
            else
            {
                return SoaBrowser.AllApplications;
            }
        }
        private static List<BusinessUnitEntity> getRelevantSoaScapeBUs()
        {
            // Every business unit, whatever the realm.
            return SoaBrowser.AllBusinessUnits;
        }

        private static List<CompositeApplEntity> getRelevantSoaScapeComposites()
        {
            // In the unrestricted outline, every non-redundant composite; otherwise the distinct
            // non-redundant composites of the cached applications.
            if (OUTLINE_REALM &&  ! OUTLINE_RESTRICTED)
            {
                return SoaBrowser.AllComposites.FindAll(c => !c.IsRedundant);
            }
            return c_soascapeApps.FindAll(a => a.Composite != null && !a.Composite.IsRedundant).ConvertAll(a => a.Composite).Distinct().ToList();
        }
        private static List<ServiceEntity>  getRelevantSoaScapeSvcs()
        {
            // Outline without a domain: every service. Outline with one: services whose
            // application is deployed in it. Runtime: the domain's deployed services.
            if (OUTLINE_REALM)
            {
                if (OUTLINE_RESTRICTED)
                {
                    // servcies implemented by an application in a service domain
                    //
                    return SoaBrowser.AllServices.FindAll(s => s.Application.IsDeployedInDomain(c_serviceDomain!));
                }
                //
                return SoaBrowser.AllServices;
            }
            else     // RUNTIME requested
            {
                // deployed services in the service domain
                return  c_serviceDomain!.DeployedServices;
            }
        }

        private static List<ConnectorEntity> getRelevantSoaScapeConns()
        {
            // Outline without a domain: every connector. Outline with one: connectors deployed in
            // it. Runtime: deployed connectors of the domain.
            if (OUTLINE_REALM) // NOT RUNTIME
            {
                if (OUTLINE_RESTRICTED)
                {
                    return SoaBrowser.AllConnectors.FindAll(c => c.DeployedInDomain(c_serviceDomain!) != null);
                }
                return SoaBrowser.AllConnectors;
            }
            else // RUNTIME
            {
                // RELEVANT SET in RUNTIME...
                //
                return SoaBrowser.AllDeployedConnectors.FindAll(c => c.ServiceDomain == c_serviceDomain);
            }
        }

        private static List<EndpointDB> getRelevantSoaScapeEndpoints()
        {
            // None in the outline. In runtime, the domain's mediated endpoints plus its direct
            // endpoints that have at least one consumer.
            if (OUTLINE_REALM)
            {
                return [ ];
            }
            // else runtime...
            var medEp = c_serviceDomain!.AllMediatedEndpoints;
            // direct endpoints are required to have a consuming application
            //
            var directEps = SoaBrowser.AllDirectEndpointsDB.FindAll(e => e.ServiceDomain == c_serviceDomain && e.ConsumedBy.Count > 0);
            directEps.AddRange(medEp);

            return directEps;
        }

        private static List<HostEntity> getRelevantSoaScapeHosts()
        {
            // None in the outline. In runtime, the hosts of the domain's intermediaries, plus,
            // with infrastructure included, application hosts not yet listed. A cached application
            // outside the Deployment realm throws.
            if (OUTLINE_REALM)
            {
                return [ ];
            }
            // else runtime...
            //
            var ims = SoaBrowser.GetIntermediariesFor(c_serviceDomain!);
            var hosts = new List<HostEntity>();
            foreach(var im in ims)
            {
                if (im.Host != null)
                {
                    hosts.Add(im.Host);
                }
            }
            if (ActiveChoices!.InfraIncluded)
            {
                foreach (var appl in c_soascapeApps) // see getRelevant...
                {
                    if (appl.EntityRealm != Realm.Deployment)
                    {
                        throw new Exception("c_soascapeApps incorrect!");
                    }
                    if (appl.Host != null && !hosts.Contains(appl.Host))
                    {
                        hosts.Add(appl.Host);
                    }
                }
            }
            return hosts;
        }
        private static List<IntermediaryEntity> getRelevantSoaScapeIntermediaries()
        {
            // None in the outline; in runtime, the intermediaries SoaBrowser gives for the domain.
            if (OUTLINE_REALM)
            {
                return [];
            }
            // else runtime...
            return SoaBrowser.GetIntermediariesFor(c_serviceDomain!);
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="bu"></param>
        /// <returns></returns>
        private static List<ApplEntity> getSoaScapeAppsForBU(BusinessUnitEntity bu)
        {
            // Outline with a domain: the unit's applications deployed there, asked with the
            // Deployment realm. Outline without one: all its applications. Runtime: those deployed
            // in the domain.
            if (OUTLINE_REALM)
            {
                if (OUTLINE_RESTRICTED)
                {
                    return bu.DeployedAppsInDomain(c_serviceDomain!, Realm.Deployment);
                }
                //
                return bu.Applications;
            }
            // RUNTIME
            //
            return bu.Applications.FindAll(a => a.IsDeployedInDomain(c_serviceDomain!));
        }

        private static bool soaScapeComponentsForBU(BusinessUnitEntity bu, out List<ApplEntity> apps, out List<CompositeApplEntity> comps)
        {
            //
            if (OUTLINE_REALM)
            {
                // Outline with a domain asks with the Outline realm, runtime with Deployment;
                // without a domain all applications. Composites are their distinct non-null
                // composites, and the result is true.
                if (OUTLINE_RESTRICTED)
                {
                    apps = bu.DeployedAppsInDomain(c_serviceDomain!, Realm.Outline);   // DEP LEVEL/DOMAIN
                }
                else
                {
                    apps = bu.Applications;
                }
            }
            else
            {
                apps = bu.DeployedAppsInDomain(c_serviceDomain!, Realm.Deployment);
            }
            comps = apps.ConvertAll(a => a.Composite).Where(c => c != null).Distinct().ToList();
            return true;
        }

        /// <summary>
        /// Builds the matched, new and invalidated relations from the merged elements
        /// </summary>
        /// <returns></returns>
        private static bool mergeRelations(bool remerge = false)
        {
            // Rebuilds the relation lists: maps from each SoaScape entity to its element, then
            // owner, composite and host relations, then, unless applications only, API, connector
            // and intermediary relations. Imported relations dropped by processApiConsumerRel are
            // removed from the XML at the end.
            OutputLog.LOG("   MERGE ArchiMate Relationships started.", OutputLog.LOG_TYPE.APPEND);
            c_matchedRelations = new List<ArchiRelation>();
            c_invalidatedRelations = new List<ArchiRelation>();
            c_newRelations = new List<ArchiRelation>();


            var allApps = new Dictionary<ApplEntity, ArchiApplication>();
            var allComps = new Dictionary<CompositeApplEntity, ArchiComposite>();
            var allBUs = new Dictionary<BusinessUnitEntity, ArchiBusinessUnit>();
            var allIMs = new Dictionary<IntermediaryEntity, ArchiIntermediary>();
            var allHosts = new Dictionary<HostEntity, ArchiHost>();

            // Dictionary.Add throws when two elements stand for the same entity, so matched and
            // new lists must not overlap.
            foreach (var am in c_matchedBusinessUnits)
            {
                allBUs.Add((am as ArchiBusinessUnit)!.BusinessUnit, (am as ArchiBusinessUnit)!);
            }
            foreach (var an in c_newBusinessUnits)
            {
                allBUs.Add((an as ArchiBusinessUnit)!.BusinessUnit, (an as ArchiBusinessUnit)!);
            }
            //
            foreach (var am in c_matchedApplications)
            {
                allApps.Add((am as ArchiApplication)!.Application!, (am as ArchiApplication)!);
            }
            foreach (var an in c_newApplications)
            {
                allApps.Add((an as ArchiApplication)!.Application!, (an as ArchiApplication)!);
            }

            foreach (var cm in c_matchedComposites)
            {
                allComps.Add((cm as ArchiComposite)!.Composite!, (cm as ArchiComposite)!);
            }
            foreach (var cn in c_newComposites)
            {
                allComps.Add((cn as ArchiComposite)!.Composite!, (cn as ArchiComposite)!);
            }
            foreach (var im in c_matchedIntermediaries)
            {
                allIMs.Add((im as ArchiIntermediary)!.Intermediary, (im as ArchiIntermediary)!);
            }
            foreach (var im in c_newIntermediaries)
            {
                allIMs.Add((im as ArchiIntermediary)!.Intermediary, (im as ArchiIntermediary)!);
            }
            foreach (var host in c_matchedHosts)
            {
                allHosts.Add((host as ArchiHost)!.Host, (host as ArchiHost)!);
            }
            foreach (var host in c_newHosts)
            {
                allHosts.Add((host as ArchiHost)!.Host, (host as ArchiHost)!);
            }
            //
            //  STRUCTURAL MAPPING- Host into component and component into BOrg - Composite into BOrg
            //

            mergeAppRelations(allApps, allComps, allBUs, allHosts);
            // Composites get their owner relations after the application ones.
            addCompositeRelations(allComps, allBUs);

            // handle matched and new elements in one go... (such that api consumers can be added to a tp with minimal fuzz)
            //
            if (!ActiveChoices!.ExportApplicationsOnly())
            {
                // API relations first, then connector relations, then intermediary-to-host
                // relations.
                mergeApiRelTrans(allApps, allIMs);
                mergeConnRelations(allApps, allIMs);
                mergeImRelations(allIMs, allHosts);
            }
            // Removes the nodes of imported consumer relations whose type is no longer wanted.
            if (c_invalidatedRelations.Count > 0)
            {
                c_Xml!.RemoveRelationsFromXML(c_invalidatedRelations);
            }
            OutputLog.LOG("   MERGE ArchiMate Relationships completed.", OutputLog.LOG_TYPE.APPEND);

            return true;
        }

        /// <summary>
        /// API providers, endpoint and connector cannot have more than 1 (valid) syntactic realization...
        /// so this does not cover an 'undefined' xrelation change of three relations
        /// </summary>
        /// <param name="relType"></param>
        /// <param name="archi1"></param>
        /// <param name="archi2"></param>
        /// <param name="name"></param>
        private static void addMatchedOrNewStrict(ArchiRelType relType, ArchiElement source, ArchiElement target, string name = "")
        {
            // if present covers necessary functionality - otherwise none will be present in import (source/target mismatch)
            //
            if (c_newRelations.Find(r => r.TypeRelation == relType && r.Source == source && r.Target ==  target) == null)
            {
                // Skips a relation with the same type, source and target already queued as new, so
                // app-to-app relations reached through several roles or connectors are created
                // once.
                addMatchedOrNew(relType, source, target, name);
            }
        }
        
        private static void addMatchedOrNew(ArchiRelType relType, ArchiElement source, ArchiElement target, string name = "")
        {
            // Finds an imported relation with the same type, source and target by reference; if
            // found it is kept as matched, else a new relation without ID is queued.
            var found = c_importedRelations.Find(r => r.TypeRelation == relType && r.Source == source && r.Target == target);
            if (found == null)
            {
                c_newRelations.Add(new ArchiRelation(relType, source, target, name));
            }
            else
            {
                c_matchedRelations.Add(found);
            }
        }
        /// <summary>
        /// Also compares the access qualifier, so read and write access between the same pair stay
        /// separate relations.
        /// </summary>
        private static void addMatchedOrNew(ArchiRelType relType, ArchiElement source, ArchiElement target, ArchiRelQualifier qual, string name = "")
        {
            //
            // required over and above above since Access relationses are multiple between P-x and x.
            //
            var found = c_importedRelations.Find(r => r.TypeRelation == relType && r.Source == source && r.Target == target && r.Qualifier == qual);
            if (found == null)
            {
                c_newRelations.Add(new ArchiRelation(relType, source, target, qual, name));
            }
            else
            {
                c_matchedRelations.Add(found);
            }
        }
        /// <summary>
        /// typeExisting | typeNew | implemented concept
        /// Triggering   | Assoc   | Service/Endpoint
        /// Flow         | Assoc   | Connector
        /// Serving      | Assoc   | api provider -- per api connector
        /// Serving      | Triggers| api connector -- per api provider
        /// Realization  | Assoc   | IM/HO
        /// </summary>
        /// <param name="typeExisting"></param>
        /// <param name="typeNew"></param>
        /// <param name="archi1"></param>
        /// <param name="archi2"></param>
        /// <param name="name"></param>
        private static void addMatchedOrNewTrans(ArchiRelType typeExisting, ArchiElement sourceE, ArchiElement targetE, ArchiRelType typeNew, ArchiElement sourceN, ArchiElement targetN)
        {
            // Looks for the relation in its existing form; if present it is kept and, when the
            // types differ, transformed to typeNew. Otherwise a new typeNew relation is queued.
            // Example: existing Serving api to app with Triggering wanted keeps the imported
            // relation, transformed.
            var found = c_importedRelations.Find(r => r.TypeRelation == typeExisting && r.Source == sourceE && r.Target == targetE);
            if (found == null)
            {
                c_newRelations.Add(new ArchiRelation(typeNew, sourceN, targetN, ""));
            }
            else
            {
                c_matchedRelations.Add(found);
                if (typeExisting != typeNew)
                {
                    found.Transform(typeNew);
                }
            }
        }
        /// <summary>
        /// IM rel: the intermediaries are either directly under the HoSt or they are assigned to the host.
        /// So this method only applies when both host and intermediaries are to be exported
        /// </summary>
        /// <param name="relevantApps"></param>
        /// <param name="archiApplications"></param>
        /// <param name="archiConnRelations"></param>
        private static  void mergeImRelations(Dictionary<IntermediaryEntity, ArchiIntermediary> im2im, Dictionary<HostEntity, ArchiHost> host2host)
        {
            // Only in runtime with intermediaries and infrastructure both included; each
            // intermediary with a host gets a Realization from the host's element, which must be
            // in host2host.
            if (!(ActiveChoices!.Runtime && ActiveChoices.IntermediariesIncluded && ActiveChoices.InfraIncluded))
            {
                return;
            }
            foreach (var pair in im2im)
            {
                if (pair.Key.Host != null)
                {
                    var archiHost = host2host[pair.Key.Host];
                    addMatchedOrNew(ArchiRelType.Realization, archiHost, pair.Value);
                }
            }
        }


        /// <summary>
        /// In a runtime model - the intermediaries required to research InfraConnections
        /// (and handle APIendpoints)
        /// </summary>
        /// <param name="relevantApps"></param>
        /// <param name="archiConnections"></param>
        /// <param name="archiConnRelations"></param>
        private static  void mergeConnRelations(Dictionary<ApplEntity, ArchiApplication> app2app, Dictionary<IntermediaryEntity, ArchiIntermediary> im2im)
        {
            // Builds the connector element map, then for each connector adds its intermediary
            // relation, access or flow relations to applications by role, and optional app-to-app
            // relations.
            var conn2conn = new Dictionary<ConnectorEntity, ArchiConnector>();

            foreach (var ac in c_matchedConnectors)
            {
                conn2conn.Add((ac as ArchiConnector)!.Connector, (ac as ArchiConnector)!);
            }
            foreach (var ac in c_newConnectors)
            {
                conn2conn.Add((ac as ArchiConnector)!.Connector, (ac as ArchiConnector)!);
            }

            foreach (var pair in conn2conn)
            {
                var conn = pair.Key;
                var archiConn = pair.Value;

                // The representation is looked up by the connector's type; one is assumed to
                // exist.
                var rep = ActiveChoices!.ConnRepList.Find(r => r.ConnectorType == conn.Type)!;

                //
                //  conn<-im; im in HoSt...
                //
                if (ActiveChoices!.IntermediariesIncluded && conn.Intermediary != null && ! conn.Intermediary.Name.Equals("no_intermediary"))
                {
                    // Reached when intermediaries are included and the connector has one not named
                    // "no_intermediary"; im2im must contain it.
                    var archiIm = im2im[conn.Intermediary];
                    // Artifact: Assignment intermediary to connector; DataObject: Association
                    // connector to intermediary; TechnologyService: Realization intermediary to
                    // connector; other types add nothing.
                    switch (rep.RepresentationType)
                    {
                        case ArchiEltType.Artifact:
                            addMatchedOrNew(ArchiRelType.Assignment, archiIm, archiConn);
                            break;
                        case ArchiEltType.DataObject:
                            addMatchedOrNew(ArchiRelType.Association, archiConn, archiIm);
                            break;

                        case ArchiEltType.TechnologyService:
                            // host could be above the im
                            addMatchedOrNew(ArchiRelType.Realization, archiIm, archiConn);
                            break;
                    }
                }
                //
                // red, write-access relations from any application that allows write-access via the conn (any state)
                //
                foreach (var appl in conn.SourceApps)
                {
                    // Sources write, sinks read, source-and-sinks read and write, connected
                    // applications have plain access.
                    mergeConnAppRelations(appl, conn, archiConn, ArchiRelQualifier.Write, rep, app2app, conn2conn);
                }
                foreach (var appl in conn.SinkApps)
                {
                    mergeConnAppRelations(appl, conn, archiConn, ArchiRelQualifier.Read, rep, app2app, conn2conn);
                }
                foreach (var appl in conn.SourceAndSinkApps)
                {
                    mergeConnAppRelations(appl, conn, archiConn, ArchiRelQualifier.ReadWrite, rep, app2app, conn2conn);
                }
                foreach (var appl in conn.ConnectedApps)
                {
                    mergeConnAppRelations(appl, conn, archiConn, ArchiRelQualifier.Access, rep, app2app, conn2conn);
                }
                if (rep.AddonRelationA2A != ArchiRelType.None)
                {
                    mergeConnApp2AppRelations(conn, rep.AddonRelationA2A, app2app);
                }
            }
        }

        /// <summary>
        /// Links every sending app (sources, source-and-sinks, connected) to every receiving app
        /// (sinks, source-and-sinks, connected). Example: connector Q1 of type name Queue with
        /// source A, sink B and connected C gives A to B, A to C and C to B, named
        /// "Queue&gt;&gt;Q1".
        /// </summary>
        private static  void mergeConnApp2AppRelations(ConnectorEntity conn, ArchiRelType relType, Dictionary<ApplEntity, ArchiApplication> app2app)
        {
            //
            // this one does NOT generate the relations ARCHI A2A, but can sit besides a more appropriate mapping...
            //
            var title = conn.TypeName + ">>" + conn.Name;
            //
            // 1
            //
            foreach (var source in conn.SourceApps)
            {
                mergeConnApp2AppRel2(source, conn.SinkApps, relType, title, app2app);
            }
            foreach (var source in conn.SourceApps)
            {
                mergeConnApp2AppRel2(source, conn.SourceAndSinkApps, relType, title, app2app);
            }
            foreach (var source in conn.SourceApps)
            {
                mergeConnApp2AppRel2(source, conn.ConnectedApps, relType, title, app2app);
            }

            //
            // 2
            //
            foreach (var source in conn.SourceAndSinkApps)
            {
                mergeConnApp2AppRel2(source, conn.SinkApps, relType, title, app2app);
            }
            foreach (var source in conn.SourceAndSinkApps)
            {
                mergeConnApp2AppRel2(source, conn.SourceAndSinkApps, relType, title, app2app);
            }
            foreach (var source in conn.SourceAndSinkApps)
            {
                mergeConnApp2AppRel2(source, conn.ConnectedApps, relType, title, app2app);
            }

            //
            // 3
            //
            foreach (var source in conn.ConnectedApps)
            {
                mergeConnApp2AppRel2(source, conn.SinkApps, relType, title, app2app);
            }
            foreach (var source in conn.ConnectedApps)
            {
                mergeConnApp2AppRel2(source, conn.SourceAndSinkApps, relType, title, app2app);
            }
            foreach (var source in conn.ConnectedApps)
            {
                mergeConnApp2AppRel2(source, conn.ConnectedApps, relType, title, app2app);
            }
        }

        private static  void mergeConnApp2AppRel2(ApplEntity app, List<ApplEntity> others, ArchiRelType relType, string name, Dictionary<ApplEntity, ArchiApplication> app2app)
        {
            // In the outline, elements are looked up by app.Application, in runtime by the app
            // itself; both must be in app2app, and self-pairs are skipped.
            var startArchi = OUTLINE_REALM ? app2app[app.Application!] : app2app[app];

            foreach (var other in others)
            {
                if (app != other)
                {
                    var destArchi = OUTLINE_REALM ? app2app[other.Application!] : app2app[other];
                    
                    // no duplicate connector names, but it might happen that an element has a name that may exist elsewhere in a different realm...
                    // that is deemed a corner case which can complicate exchange, so the simpler bug-free method is chosed
                    //
                    addMatchedOrNewStrict(relType, startArchi, destArchi, name);
                }
            }
        }
        /// <summary>
        /// client apps-> tp/sp connector |^ write to conn ... mapped to either DObj or TpSvc
        /// table/database/file connectors: they are ok
        /// </summary>
        /// <param name="appl"></param>
        /// <param name="conn"></param>
        /// <param name="archiConnElt"></param>
        /// <param name="qual"></param>
        /// <param name="rep"></param>
        /// <param name="rType"></param>
        /// <param name="connType"></param>
        private static  void mergeConnAppRelations(ApplEntity app, ConnectorEntity conn, ArchiElement archiConnElt, ArchiRelQualifier qual, ArchiRepConnector rep, Dictionary<ApplEntity, ArchiApplication> app2app, Dictionary<ConnectorEntity, ArchiConnector> conn2conn)
        {
            // Artifact and DataObject give one Access relation carrying the qualifier.
            // TechnologyService gives Flow: app to connector for Write, connector to app for Read,
            // both ways otherwise.
            var archiApp = OUTLINE_REALM ? app2app[app.Application!] : app2app[app];

            switch (rep.RepresentationType)
            {
                case ArchiEltType.Artifact:
                    addMatchedOrNew(ArchiRelType.Access, archiApp, archiConnElt, qual);
                    break;
                case ArchiEltType.DataObject:
                    addMatchedOrNew(ArchiRelType.Access, archiApp, archiConnElt, qual);
                    break;
                case ArchiEltType.TechnologyService:
                    // permissive approach to use 'flow' relation - where write access can also be read
                    // patterns of flow being outgoing only from conn - single source is expected
                    //
                    if (qual == ArchiRelQualifier.Write)
                    {
                        addMatchedOrNew(ArchiRelType.Flow, archiApp, archiConnElt);
                    }
                    else if (qual == ArchiRelQualifier.Read)
                    {
                        addMatchedOrNew(ArchiRelType.Flow, archiConnElt, archiApp);
                    }
                    else
                    {   // ReadWrite, Access
                        addMatchedOrNew(ArchiRelType.Flow, archiApp, archiConnElt);
                        addMatchedOrNew(ArchiRelType.Flow, archiConnElt, archiApp);
                    }
                    break;
                
            }
        }
        /// <summary>
        /// Comp<-BU, BU<-App, Comp<-Host...
        /// </summary>
        /// <param name="app"></param>
        /// <param name="archiApp"></param>
        /// <param name="bu"></param>
        /// <param name="archiBu"></param>
        /// <param name="cmp"></param>
        /// <param name="archiCmp"></param>
        /// <param name="host"></param>
        /// <param name="archiHost"></param>
        private static void mergeAppRelations(Dictionary<ApplEntity, ArchiApplication> app2app, Dictionary<CompositeApplEntity, ArchiComposite> cmp2cmp, Dictionary<BusinessUnitEntity, ArchiBusinessUnit> bu2bu, Dictionary<HostEntity, ArchiHost> host2host)
        {
            // Per application element: Association from its business unit's element, Composition
            // from its non-redundant composite and, in runtime with infrastructure, Realization
            // from its host. Each such unit, composite and host needs an element.
            foreach (var pair in app2app)
            {
                var archiBu = bu2bu[pair.Key.BusinessUnit]!;
                addMatchedOrNew(ArchiRelType.Association, archiBu, pair.Value);

                //
                // comp from BOrg
                if (pair.Key.Composite != null && ! pair.Key.Composite.IsRedundant)
                {
                    addMatchedOrNew(ArchiRelType.Composition, cmp2cmp[pair.Key.Composite], pair.Value);
                }

                //
                // host to App
                if ((ActiveChoices!.Runtime && ActiveChoices.InfraIncluded) && pair.Key.Host != null)
                {
                    var archiHost = host2host[pair.Key.Host];
                    addMatchedOrNew(ArchiRelType.Realization, archiHost, pair.Value);
                }
            }
        }

        /// <summary>
        /// Comp<-BU
        /// </summary>
        /// <param name="cmp"></param>
        /// <param name="archiCmp"></param>
        /// <param name="bu"></param>
        /// <param name="archiBu"></param>
        private static  void addCompositeRelations( Dictionary<CompositeApplEntity, ArchiComposite> cmp2cmp, Dictionary<BusinessUnitEntity, ArchiBusinessUnit> bu2bu)
        {
            // Each composite element gets an Association from its business unit's element, which
            // must exist.
            foreach (var pair in cmp2cmp)
            {
                var archiBu = bu2bu[pair.Key.BusinessUnit]!;
                addMatchedOrNew(ArchiRelType.Association, archiBu, pair.Value);
            }
        }

        /// <summary>
        /// maps service to service/serv.pr. and ep-service and app-ep..
        /// </summary>
        /// <param name="relevantApps"></param>
        /// <param name="archiApplications"></param>
        /// <param name="archiServices"></param>
        /// <param name="archiEndpoints"></param>
        /// <param name="archiIm"></param>
        /// <param name="archiImApiRelations"></param>
        /// <param name="archiApiRelations"></param>
        /// <param name="endpointCascade"></param>
        private static  void mergeApiRelTrans(Dictionary<ApplEntity, ArchiApplication> app2app, Dictionary<IntermediaryEntity, ArchiIntermediary> im2im)
        {
            // Maps each service to its element before building API relations.
            var s2s = new Dictionary<ServiceEntity, ArchiService>();

            foreach (var am in c_matchedServices)
            {
                s2s.Add((am as ArchiService)!.Service!, (am as ArchiService)!);
            }
            foreach (var an in c_newServices)
            {
                s2s.Add((an as ArchiService)!.Service!, (an as ArchiService)!);
            }

            // Endpoints sit between provider and service only in runtime with endpoints included;
            // otherwise providers link straight to services.
            if (ActiveChoices!.Runtime && ActiveChoices.ApiRep.EndpointsIncluded)
            {
                mergeApiRelTransB(app2app, s2s, im2im);
            }
            else
            {
                //
                // OUTLINE OR EPONLY - direct relation provider-Service
                //
                mergeApiRelTransA(app2app, s2s);
            }
        }
        private static  void mergeApiRelTransA(Dictionary<ApplEntity, ArchiApplication> app2app, Dictionary<ServiceEntity, ArchiService> s2s)
        {
            // The imported consumer relation types come from ImportChoices when present, else the
            // active ones, in which case processApiConsumerRel sees no change of type.
            ArchiRepAPI choice = (ImportChoices == null ? ActiveChoices!.ApiRep : ImportChoices.ApiRep)!;
            //
            // any imported diagram elemenets MAY have been changed (consumer arrows added or deleted...)
            //
            foreach (var appl in app2app.Keys)
            {
                // For each application that provides services, every service with an element gets
                // its provider and consumer relations.
                if (appl.Services.Count > 0 && app2app.TryGetValue(appl, out ArchiApplication? archiApp))
                {
                    var srvs = appl.Services;
                    var archiConsumers = new List<ArchiApplication>();
                    foreach (var srv in srvs)
                    {
                        if (s2s.TryGetValue(srv, out ArchiService? archiSrv))
                        {
                            addApiProviderRelation(archiApp, archiSrv, EntityType.API);
                            //
                            // undetermined state - would only happen when inconsistency in edit...
                            //
                            var consumers = new List<ArchiApplication>();
                            // Only consumers that have an element in app2app are linked.
                            foreach (var c in srv.ConsumingApps(c_serviceDomain!))
                            {
                                if (app2app.TryGetValue(c, out ArchiApplication? archiC))
                                {
                                    consumers.Add(archiC);
                                }
                            }
                            archiConsumers.AddRange(consumers);
                            processApiConsumerRel(choice.ApiConsumingRel, ActiveChoices!.ApiRep.ApiConsumingRel, consumers, archiSrv);
                        }
                    }
                    // An app consuming several of this provider's services appears once.
                    archiConsumers = archiConsumers.Distinct().ToList();
                    //
                    // additional relation?
                    //
                    if (choice.AddonRelationA2A != ArchiRelType.None)
                    {
                        // The add-on relation links the provider app with each consumer in the
                        // direction the type gives, named "API".
                        processApiConsumerRel(choice.AddonRelationA2A, ActiveChoices!.ApiRep.AddonRelationA2A, archiConsumers, archiApp, "API");
                    }
                }
            }
        }

        /// <summary>
        /// provider-Endpoint--Service vs Provider-Service
        /// </summary>
        /// <param name="relevantApps"></param>
        /// <param name="archiApplications"></param>
        /// <param name="bu"></param>
        /// <param name="archiBu"></param>
        /// <param name="archiApiRelations"></param>
        /// <param name="endpointCascade"></param>
        /// <param name="archiServices"></param>
        /// <param name="archiEndpoints"></param>
        /// <param name="appsWithInfra"></param>
        /// <param name="archiIm"></param>
        /// <param name="archiImApiRelations"></param>
        private static  void mergeApiRelTransB(Dictionary<ApplEntity, ArchiApplication> app2app, Dictionary<ServiceEntity, ArchiService> s2s, Dictionary<IntermediaryEntity, ArchiIntermediary> im2im)
        {
            // For each provider app and each service with an element, endpoints that are mediated
            // or consumed and have an element get intermediary, cascade, service, provider and
            // consumer relations. The service then gets its provider relation and consumers
            // gathered over its endpoints.
            var applList = app2app.Keys.ToList();
            var e2e = new Dictionary<EndpointEntity, ArchiEndpoint>();
            ArchiRepAPI choice;
            foreach (var am in c_matchedEndpoints)
            {
                e2e.Add((am as ArchiEndpoint)!.Endpoint!, (am as ArchiEndpoint)!);
            }
            foreach (var an in c_newEndpoints)
            {
                e2e.Add((an as ArchiEndpoint)!.Endpoint!, (an as ArchiEndpoint)!);
            }

            // Same source for the imported types as in mergeApiRelTransA.
            choice = (ImportChoices == null ? ActiveChoices!.ApiRep : ImportChoices.ApiRep)!;

            foreach (var appl in applList)
            {
                if (appl.Services.Count > 0)
                {
                    var archiApp = app2app[appl];

                    var sEntities = appl.Services;
                    var archiConsumers = new List<ArchiApplication>();
                    foreach (var sE in sEntities)
                    {
                        if (s2s.TryGetValue(sE, out ArchiService? archiS))
                        {
                            var epArchiConsumers = new List<ArchiApplication>();
                            foreach (var epE in sE.Endpoints)
                            {
                                // Direct endpoints without consumers are skipped; mediated ones
                                // are kept even with none.
                                if (epE.ConsumedBy.Count > 0 || !epE.IsDirectEndpoint)
                                {
                                    if (e2e.TryGetValue(epE, out ArchiEndpoint? archiEp))
                                    {
                                        if (!epE.IsDirectEndpoint)
                                        {
                                            // A TechnologyService endpoint is realized by its
                                            // intermediary; any other is associated with it, named
                                            // "mediates".
                                            if (ActiveChoices!.IntermediariesIncluded && epE.Intermediary != null)
                                            {
                                                // EndpointCascade - implies additional relation endpoint- endpoint (after intermediary assignment)
                                                if (ActiveChoices.ApiRep.RepTypeEndpoint == ArchiEltType.TechnologyService)
                                                {
                                                    addMatchedOrNew(ArchiRelType.Realization, im2im[epE.Intermediary], archiEp);
                                                }
                                                else
                                                {
                                                    addMatchedOrNew(ArchiRelType.Association, im2im[epE.Intermediary], archiEp, "mediates");
                                                }
                                            }
                                            // Flow to the endpoint it cascades to, when that one
                                            // has an element.
                                            if (epE.CascadedTo != null && e2e.TryGetValue(epE.CascadedTo, out ArchiEndpoint? archiEpCasced))
                                            {
                                                addMatchedOrNew(ArchiRelType.Flow, archiEp, archiEpCasced);
                                            }
                                        }
                                        // TechnologyService endpoints trigger the service; others
                                        // are assigned to it and composed into the provider.
                                        if (ActiveChoices.ApiRep.RepTypeEndpoint == ArchiEltType.TechnologyService)
                                        {
                                            // ep-serv
                                            addMatchedOrNew(ArchiRelType.Triggering, archiEp, archiS);
                                        }
                                        else
                                        {
                                            addMatchedOrNew(ArchiRelType.Assignment, archiEp, archiS);
                                            //
                                            // endpoint-provider assignment is for DEVELOPMENT representations only
                                            // ------------------------------------------------
                                            addApiProviderRelation(archiApp, archiEp, EntityType.Endpoint);
                                        }
                                        var consumers = new List<ArchiApplication>();
                                        //
                                        // consumers for endpoint (has already been determined and verified in the SoaScape browser for service usefulness...)
                                        //
                                        foreach (var a in epE.ConsumedByApplications)
                                        {
                                            if (app2app.TryGetValue(a, out ArchiApplication? archiA))
                                            {
                                                consumers.Add(archiA);
                                            }
                                        }
                                        if (consumers.Count > 0)
                                        {
                                            processApiConsumerRel(choice.EndpointConsumingRel, ActiveChoices.ApiRep.EndpointConsumingRel, consumers, archiEp);
                                            epArchiConsumers.AddRange(consumers);
                                        }
                                    }
                                }
                            }
                            // The service's consumers are those of its endpoints, so if none are
                            // consumed it gets no consumer relations here.
                            addApiProviderRelation(archiApp, archiS, EntityType.API);
                            epArchiConsumers = epArchiConsumers.Distinct().ToList();
                            archiConsumers.AddRange(epArchiConsumers);
                            processApiConsumerRel(choice.ApiConsumingRel, ActiveChoices.ApiRep.ApiConsumingRel, epArchiConsumers, archiS);
                        }
                    }
                    archiConsumers = archiConsumers.Distinct().ToList();
                    //
                    // additional relation?
                    //
                    if (choice.AddonRelationA2A != ArchiRelType.None)
                    {
                        processApiConsumerRel(choice.AddonRelationA2A, ActiveChoices.ApiRep.AddonRelationA2A, archiConsumers, archiApp, "API");
                    }
                }
            }
        }


        /// <summary>
        /// Not the Archi relation - CONTAINS)
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="provided"></param>
        private static  void addApiProviderRelation(ArchiElement archiProvider, ArchiElement provided, EntityType entityType)
        {
            // Services shown as ApplicationService are realized by the provider; other services,
            // and non-service elements such as endpoints, are composed into it.
            if (provided.GetType() == typeof(ArchiService))
            {
                if (ActiveChoices!.ApiRep.RepTypeApi == ArchiEltType.ApplicationService)
                {
                    addMatchedOrNew(ArchiRelType.Realization, archiProvider, provided);
                }
                else
                {
                    addMatchedOrNew(ArchiRelType.Composition, archiProvider, provided);
                }
            }
            else     // BS representations...
            {
                addMatchedOrNew(ArchiRelType.Composition, archiProvider, provided);
            }
        }
        /// <summary>
        /// Service/Endpoint (->) archiApp(s)
        /// </summary>
        /// <param name="relType"></param>
        /// <param name="svc"></param>
        /// <param name="archiService"></param>
        /// <param name="consumers"></param>
        /// <param name="archiApplications"></param>
        /// <param name="comment"></param>
        /// <returns></returns>
        private static  void addApiConsumerRelation(ArchiRelType relType, List<ArchiApplication> archiConsumingApps, ArchiElement archiApiElement, string name = "" )
        {
            // Serving runs from the API element to each consumer, Triggering from each consumer to
            // it; other types add nothing.
            switch (relType)
            {
                case ArchiRelType.Serving:
                    foreach (var consumingArchi in archiConsumingApps)
                    {
                        addMatchedOrNew(ArchiRelType.Serving, archiApiElement, consumingArchi, name);
                    }
                    break;
                case ArchiRelType.Triggering:
                    foreach (var consumingArchi in archiConsumingApps)
                    {
                        addMatchedOrNew(ArchiRelType.Triggering, consumingArchi, archiApiElement, name);
                    }
                    break;
            }
        }

        private static void processApiConsumerRel(ArchiRelType typeExisting, ArchiRelType typeNew, List<ArchiApplication> archiConsumingApps, ArchiElement archiApiConnector, string name = "")
        {
            // Same non-None type: add or match. None before: add the new type. None now: flag
            // imported ones Discarded_By_Remerge and invalidate them. Serving and Triggering swap
            // by transforming; other pairs throw InvalidEnumArgumentException. Example: imported
            // Serving with Triggering wanted keeps and transforms Serving api to C, else queues
            // Triggering C to api.
            if (typeExisting == typeNew)
            {
                if (typeExisting != ArchiRelType.None)
                {
                    addApiConsumerRelation(typeNew, archiConsumingApps, archiApiConnector, name);
                }
            }
            else if (typeExisting == ArchiRelType.None)
            {
                addApiConsumerRelation(typeNew, archiConsumingApps, archiApiConnector, name);
            }
            else if (typeNew == ArchiRelType.None)
            {
                foreach (var archiConsumingApp in archiConsumingApps)
                {
                    switch (typeExisting)
                    {
                        case ArchiRelType.Serving:
                            var found = c_importedRelations.FindAll(r => r.TypeRelation == typeExisting && r.Source == archiApiConnector && r.Target == archiConsumingApp);
                            foreach (var rel in found)
                            {
                                rel.Flags = rel.Flags | MergeFlags.Discarded_By_Remerge;
                            }
                            c_invalidatedRelations.AddRange(found);
                            break;
                        case ArchiRelType.Triggering:
                            found = c_importedRelations.FindAll(r => r.TypeRelation == typeExisting && r.Source == archiConsumingApp && r.Target == archiApiConnector);
                            foreach (var rel in found)
                            {
                                rel.Flags = rel.Flags | MergeFlags.Discarded_By_Remerge;
                            }
                            c_invalidatedRelations.AddRange(found);
                            break;
                        default:
                            throw new InvalidEnumArgumentException($"addApiConsumerRelTrans -- ArchiRelType from: {typeExisting} to: {typeNew}");
                    }
                }
            }
            else
            {
                foreach (var archiConsumingApp in archiConsumingApps)
                {
                    switch (typeExisting)
                    {
                        case ArchiRelType.Serving:
                            if (typeNew == ArchiRelType.Triggering)
                            {
                                addMatchedOrNewTrans(typeExisting, archiApiConnector, archiConsumingApp, typeNew, archiConsumingApp, archiApiConnector);
                            }
                            else
                            {
                                throw new InvalidEnumArgumentException($"addApiConsumerRelTrans -- ArchiRelType from: {typeExisting} to: {typeNew}");
                            }
                            break;
                        case ArchiRelType.Triggering:
                            if (typeNew == ArchiRelType.Serving)
                            {
                                addMatchedOrNewTrans(typeExisting, archiConsumingApp, archiApiConnector, typeNew, archiApiConnector, archiConsumingApp);
                            }
                            else
                            {
                                throw new InvalidEnumArgumentException($"addApiConsumerRelTrans -- ArchiRelType from: {typeExisting} to: {typeNew}");
                            }
                            break;
                        default:
                            throw new InvalidEnumArgumentException("addApiConsumerRelTrans -- ArchiRelType from: " + typeExisting.ToString());
                    }
                }
            }
        }

        private static string getNextUniqueId()
        {
            // IdPrefix "id-" plus the next element ID from UniqueIdProvider; used for elements,
            // relations and the CSV model line.
            return IdPrefix + UniqueIdProvider.GetNextEltId();
        }

        /// <summary>
        /// archi element tags are the same for v3 and there
        /// but the attribute names and tags are different <propertyDefinition identifier="propid-11" type="string">
        /// </summary>
        /// <param name=""></param>
        private static void addGeneratedIds()
        {
            // Every new element and relation gets a fresh ID, replacing one from an earlier
            // export; removeWrittenNewItems must run before this.
            foreach (ArchiElement elt in c_newBusinessUnits)
            {
                elt.ID = getNextUniqueId();
            }
            foreach (ArchiElement elt in c_newApplications)
            {
                elt.ID = getNextUniqueId();
            }
            foreach (ArchiElement elt in c_newComposites)
            {
                elt.ID = getNextUniqueId();
            }
            foreach (ArchiElement elt in c_newServices)
            {
                elt.ID = getNextUniqueId();
            }
            foreach (ArchiElement elt in c_newEndpoints)
            {
                elt.ID = getNextUniqueId();
            }
            foreach (ArchiElement elt in c_newIntermediaries)
            {
                elt.ID = getNextUniqueId();
            }
            foreach (ArchiElement elt in c_newConnectors)
            {
                elt.ID = getNextUniqueId();
            }
            foreach (ArchiElement elt in c_newHosts)
            {
                elt.ID = getNextUniqueId();
            }
            foreach (ArchiRelation rel in c_newRelations)
            {
                rel!.ID = getNextUniqueId();
            }
        }
        
        //
        // used in different stages of the computation  (evaluation of file, preparation of export)
        //
        static void initializeBase()
        {
            // Clears imported data, both flags and ImportChoices; merge lists, property
            // dictionaries and c_Xml are left as they are.
            c_importedApplications = new List<ArchiComponent>();
            c_importedComposites = new List<ArchiComponent>();
            c_importedServices = new List<ArchiElement>();
            c_importedBusinessUnits  = new List<ArchiElement>();
            c_importedEndpoints = new List<ArchiElement>();
            c_importedIntermediaries = new List<ArchiElement>();
            c_importedConnectors  = new List<ArchiElement>();
            c_importedHosts = new List<ArchiElement>();
            c_importedRelations = new List<ArchiRelation>();
            c_importedProperties = new Dictionary<string, ArchiProperty>();
            c_isLoaded = false;
            c_isMerged = false;
            ImportChoices = null;
        }
        private static void initializeProps4Merge()
        {
            // The residue starts as a copy of every imported definition; mergeProperties removes
            // what it claims.
            c_importResidueProperties = new Dictionary<string, ArchiProperty>(c_importedProperties);
            c_mergedProperties = new Dictionary<string, ArchiProperty>();
        }
        private static void initializeElts4Merge()
        {
            //
            //  only used in mergeXXXs (because of multiple usages of application matching - do not control when/where...)
            //
            c_matchedApplications = new List<ArchiElement>();
            // New lists rather than Clear, so dictionaries taken earlier from the accessors keep
            // the old contents.
            c_newApplications = new List<ArchiElement>();
            c_unmatchedApplications = new List<ArchiElement>();
            c_matchedComposites = new List<ArchiElement>();
            c_newComposites = new List<ArchiElement>();
            c_unmatchedComposites = new List<ArchiElement>();

            c_matchedBusinessUnits = new List<ArchiElement>();     
            c_newBusinessUnits = new List<ArchiElement>();         
            c_unmatchedBusinessUnits = new List<ArchiElement>();   
            c_matchedServices = new List<ArchiElement>();          
            c_newServices = new List<ArchiElement>();              
            c_unmatchedServices = new List<ArchiElement>();        
            c_matchedEndpoints = new List<ArchiElement>();         
            c_newEndpoints = new List<ArchiElement>();             
            c_unmatchedEndpoints = new List<ArchiElement>();       
            c_matchedConnectors = new List<ArchiElement>();         
            c_newConnectors = new List<ArchiElement>();             
            c_unmatchedConnectors = new List<ArchiElement>();       
            c_matchedHosts = new List<ArchiElement>();              
            c_newHosts = new List<ArchiElement>();                  
            c_unmatchedHosts = new List<ArchiElement>();            
            c_matchedIntermediaries = new List<ArchiElement>();     
            c_newIntermediaries = new List<ArchiElement>();         
            c_unmatchedIntermediaries = new List<ArchiElement>();   

            c_invalidatedApplications = new List<ArchiElement>();
            c_invalidatedComposites = new List<ArchiElement>();
            c_invalidatedBusinessUnits = new List<ArchiElement>();
            c_invalidatedEndpoints = new List<ArchiElement>();
            c_invalidatedIntermediaries = new List<ArchiElement>();
            c_invalidatedServices = new List<ArchiElement>();
            c_invalidatedConnectors = new List<ArchiElement>();
            c_invalidatedHosts = new List<ArchiElement>();

            c_appsWithoutOwner = new List<ArchiElement>();
            c_compositesWithoutOwner = new List<ArchiElement>();
        }
        public static void SetSubset(ArchiSubsetDef subset)
        {
            // Takes effect on the next SaveXML or SaveCsvAll, which subset when Selection is not
            // None.
            c_subsetDef = subset;
        }

        private static void setCsvMode()
        {
            // The two versions differ in the Realization and Serving names; only these five types
            // are named.
            if (VER == VERSION.v3) // elements not always mapped symmetrically...
            {
                RelTypesNames = new Dictionary<ArchiRelType, string> {
                  { ArchiRelType.Realization, "RealizationRelationship" },
                  { ArchiRelType.Association, "AssociationRelationship" },
                  { ArchiRelType.Serving, "ServingRelationship" },
                  { ArchiRelType.Composition, "CompositionRelationship" },
                  { ArchiRelType.Assignment, "AssignmentRelationship" }
                };
            }
            else
            {
                RelTypesNames = new Dictionary<ArchiRelType, string> {
                  { ArchiRelType.Realization, "RealisationRelationship" },
                  { ArchiRelType.Association, "AssociationRelationship" },
                  { ArchiRelType.Serving, "UsedByRelationship" },
                  { ArchiRelType.Composition, "CompositionRelationship" },
                  { ArchiRelType.Assignment, "AssignmentRelationship" }
                };
            }
        }

        private static StreamWriter? openOutputCsvFile(string fName, string exportDir, string exportPrefix, string prefixExt = "")
        {
            // Returns null, with LastError set and the error logged, when the file cannot be
            // created; a missing export directory is replaced by the C drive root, with a
            // notification.
            string fullName = ""; // we dont have it if any exception is encounteresd... - one use is to flag that an export is ok...
            try
            {
                // very defensive coding --- should really not be possible to avoid more refined check...
                //
                if (! Directory.Exists(exportDir))
                {
                    OutputLog.LOG_NOTIFY("Archi export directory (Settings!) does not exist. Path is reset to 'C:'", OutputLog.LOG_TYPE.APPEND);
                    exportDir = "C:\\";
                }

                // DirectoryInfo.FullName makes a relative export directory absolute against the
                // current directory.
                fullName = Path.Combine(new DirectoryInfo(exportDir).FullName, exportPrefix + prefixExt + fName + ".csv");
                FileInfo fileInfo = new(fullName);

                // ok...
                //
                StreamWriter strmWriter = fileInfo.CreateText();
                OutputLog.LOG("Writing output file: " + fullName, OutputLog.LOG_TYPE.APPEND);
                return strmWriter;
            }
            catch (Exception e)
            {
                c_lastError = OutputLog.PROCESS_EXCEPTION("Could not create the export file!", e);
                return null;
            }
        }

        /// <summary>
        /// REQUIRMENT - SPAWN() must be  called on the import choices FIRST (but that is NEEDED anyway to set the model up for export)
        /// Writes the elements, relations and properties CSV files
        /// </summary>
        /// <returns></returns>
        public static bool SaveCsvAll(ArchiRepDef exportDef, string exportDir, string exportPrefix)
        {
            // Writes elements, relations and properties files in that order; each pass closes its
            // writer. A file that cannot be opened returns false at once; an exception in a pass
            // sets the result false and the next pass still runs.
            setCsvMode();
            StreamWriter? strmWriter = null;
            bool success = true;
            

            ArchiProperty? indicatorProperty = null;
            ArchiProperty? uuidProperty = null;

            //
            // if noexport, dont do this 'tagging' - property to be avoided even if optionally defined (NoExport flag processed later on)
            //
            if (!exportDef.NoExport())
            {
                // Fetched before verification, so the indicator and UUID definitions join the
                // residue even if the export is refused.
                indicatorProperty = getIndicatorProperty();
                uuidProperty = getUuidProperty();
            }

            // dont worry about running 'twice' - MERGE TAKES PLACE ONLY IF THERE IS NO MERGED DATA AVAILABLE
            //
            string modelElementId = "";
            //
            // PASS-FIRST. Elements
            //
            try
            {
                
                string verificationMessage;
                // Same verification, choice setting and merge steps as SaveXML.
                var verified = verifyAndCompareChoices(exportDef, out bool definitionsEqual, out ArchiRepDifference diff, out verificationMessage);
                if (!string.IsNullOrWhiteSpace(verificationMessage))
                {
                    OutputLog.LOG(verificationMessage, OutputLog.LOG_TYPE.APPEND);
                }
                if (!verified)
                {
                    c_lastError = "Cannot export: " + verificationMessage;
                    return false;
                }
                // we have some info, but have not yet propagated the choices to the rest of mergin/exporting
                //
                setParams4MergeAndExport(exportDef);

                if (! c_isMerged)
                {
                    // last call to merge or the last prepasration of a new export (e.g. cleared due to newXml)
                    //
                    initCleanAndMerge();
                }
                if (!definitionsEqual || c_subsetDef.Selection != ExportSubset.None)
                {
                    // signal that we need a remerge, but clean out previous info and lasttime flag...
                    //
                    reMergeAndSubset(diff);
                }

                // Removes the nodes from the held model, although only CSV files are written.
                eliminateUnmatched();
                eliminateInvalidated();

                strmWriter = openOutputCsvFile(ElementsFileName, exportDir, exportPrefix, "all-");
                if (strmWriter == null)
                {
                    return false;
                }
                strmWriter.WriteLine(c_csvEltHeader);
                // there is only one - but the property value is needed allover

                // have the model of course
                //
                modelElementId = getNextUniqueId();

                // The model line takes its ID first, then every new item; the properties pass
                // reuses that model ID.
                addGeneratedIds();
                if (!exportDef.NoExport())
                {
                    // The model line is written only when the choices do not say NoExport.
                    strmWriter.WriteLine(ArchiElement.ExportModelLine(modelElementId, SoaBrowser.HomeOrganization.Name));
                }

                foreach (var elt in c_matchedBusinessUnits)
                {
                    strmWriter.WriteLine(elt.exportLine());
                }
                foreach (var elt in c_newBusinessUnits)
                {
                    strmWriter.WriteLine(elt.exportLine());
                }

                // Every kind is written matched first, then new, in the order SaveXML uses.
                foreach (var elt in c_matchedApplications)
                {
                    strmWriter.WriteLine(elt.exportLine()); // archi version...
                }
                foreach (var elt in c_newApplications)
                {
                    strmWriter.WriteLine(elt.exportLine());  // archi version...
                }
                foreach (var elt in c_matchedComposites)
                {
                    strmWriter.WriteLine(elt.exportLine());
                }
                foreach (var elt in c_newComposites)
                {
                    strmWriter.WriteLine(elt.exportLine());
                }
                if (!ActiveChoices!.ExportApplicationsOnly())
                {
                    foreach (var elt in c_matchedServices)
                    {
                        strmWriter.WriteLine(elt.exportLine());
                    }
                    foreach (var elt in c_newServices)
                    {
                            strmWriter.WriteLine(elt.exportLine());
                    }
                    foreach (var elt in c_matchedEndpoints)
                    {
                        strmWriter.WriteLine(elt.exportLine());
                    }
                    foreach (var elt in c_newEndpoints)
                    {
                        strmWriter.WriteLine(elt.exportLine());
                    }
                    foreach (var connector in c_matchedConnectors)
                    {
                        strmWriter.WriteLine(connector.exportLine());
                    }
                    foreach (var connector in c_newConnectors)
                    {
                        strmWriter.WriteLine(connector.exportLine());
                    }
                    // dont use here-> if (HostIncluded)...
                    //
                    foreach (var im in c_matchedIntermediaries)
                    {
                        strmWriter.WriteLine(im.exportLine());
                    }
                    foreach (var im in c_newIntermediaries)
                    {
                        strmWriter.WriteLine(im.exportLine());
                    }
                    foreach (var host in c_matchedHosts)
                    {
                        strmWriter.WriteLine(host.exportLine());
                    }
                    foreach (var host in c_newHosts)
                    {
                        strmWriter.WriteLine(host.exportLine());
                    }
                }
            }
            catch (Exception e)
            {
                success = false;
                OutputLog.PROCESS_EXCEPTION_NOTIFY("Error while saving elements", e);
            }
            finally
            {
                if (strmWriter != null && strmWriter.BaseStream != null)
                {
                    strmWriter.Close();
                }
            }
            //
            //-------------------------------------------------------------
            // PASS II - ------------ RELATIONS -----------
            //
            try
            {
                // Matched relations keep their imported IDs; new ones got theirs in the first
                // pass.
                strmWriter = openOutputCsvFile(RelationsFileName, exportDir, exportPrefix, "all-");
                if (strmWriter == null)
                {
                    return false;
                }
                strmWriter.WriteLine(c_csvRelHeader);
                foreach (var rel in c_matchedRelations)
                {
                    strmWriter.WriteLine(rel.exportLine());
                }
                foreach (var rel in c_newRelations)
                {
                    strmWriter.WriteLine(rel.exportLine());
                }
            }
            catch (Exception e)
            {
                success = false;
                OutputLog.PROCESS_EXCEPTION_NOTIFY("Error while saving relations", e);
            }
            finally
            {
                if (strmWriter != null && strmWriter.BaseStream != null)
                {
                    strmWriter.Close();
                }
            }
            //
            // NEW ID:s *MUST* BE USED  (internal id:s wont be globally unique names)
            //
            try
            {
                // The element IDs set by addGeneratedIds in the first pass are used here.
                strmWriter = openOutputCsvFile(PropertiesFileName, exportDir, exportPrefix, "all-");
                if (strmWriter == null)
                {
                    return false;
                }
                strmWriter.WriteLine(c_csvPropHeader);
                if (!exportDef.NoExport())
                {
                    // no need to use old ids since no matched elts exist to which properties could be allocated...
                    //
                    strmWriter.WriteLine(ArchiElement.ExportModelPropertyLine(modelElementId, indicatorProperty!, ActiveChoices.ToJSON()));
                }

                foreach (var elt in c_matchedBusinessUnits)
                {
                    // Each element writes its properties with the indicator, its EntityType name
                    // as tag and its UUID under the UUID property.
                    elt.exportPropertyLines(strmWriter, indicatorProperty, Enum.GetName(typeof(EntityType), elt.Concept), uuidProperty, elt.UuidValue);
                }
                foreach (var elt in c_newBusinessUnits)
                {
                    elt.exportPropertyLines(strmWriter, indicatorProperty, Enum.GetName(typeof(EntityType), elt.Concept), uuidProperty, elt.UuidValue);
                }

                foreach (var elt in c_matchedApplications)
                {
                    elt.exportPropertyLines(strmWriter, indicatorProperty, Enum.GetName(typeof(EntityType), elt.Concept), uuidProperty, elt.UuidValue);
                }
                foreach (var elt in c_newApplications)
                {
                    elt.exportPropertyLines(strmWriter, indicatorProperty, Enum.GetName(typeof(EntityType), elt.Concept), uuidProperty, elt.UuidValue);
                }

                foreach (var elt in c_matchedComposites)
                {
                    elt.exportPropertyLines(strmWriter, indicatorProperty, Enum.GetName(typeof(EntityType), elt.Concept), uuidProperty, elt.UuidValue);
                }
                foreach (var elt in c_newComposites)
                {
                    elt.exportPropertyLines(strmWriter, indicatorProperty, Enum.GetName(typeof(EntityType), elt.Concept), uuidProperty, elt.UuidValue);
                }
                
                if (!ActiveChoices!.ExportApplicationsOnly())
                {
                    foreach (var elt in c_matchedServices)
                    {
                        elt.exportPropertyLines(strmWriter, indicatorProperty, Enum.GetName(typeof(EntityType), elt.Concept), uuidProperty, elt.UuidValue);
                    }
                    foreach (var elt in c_newServices)
                    {
                        elt.exportPropertyLines(strmWriter, indicatorProperty, Enum.GetName(typeof(EntityType), elt.Concept), uuidProperty, elt.UuidValue);
                    }
                    foreach (var elt in c_matchedEndpoints)
                    {
                        elt.exportPropertyLines(strmWriter, indicatorProperty, Enum.GetName(typeof(EntityType), elt.Concept), uuidProperty, elt.UuidValue);
                    }
                    foreach (var elt in c_newEndpoints)
                    {
                        elt.exportPropertyLines(strmWriter, indicatorProperty, Enum.GetName(typeof(EntityType), elt.Concept), uuidProperty, elt.UuidValue);
                    }

                    foreach (var elt in c_matchedConnectors)
                    {
                        elt.exportPropertyLines(strmWriter, indicatorProperty, Enum.GetName(typeof(EntityType), elt.Concept), uuidProperty, elt.UuidValue);
                    }
                    foreach (var elt in c_newConnectors)
                    {
                        elt.exportPropertyLines(strmWriter, indicatorProperty, Enum.GetName(typeof(EntityType), elt.Concept), uuidProperty, elt.UuidValue);
                    }

                    foreach (var elt in c_matchedIntermediaries)
                    {
                        elt.exportPropertyLines(strmWriter, indicatorProperty, Enum.GetName(typeof(EntityType), elt.Concept), uuidProperty, elt.UuidValue);
                    }
                    foreach (var elt in c_newIntermediaries)
                    {
                        elt.exportPropertyLines(strmWriter, indicatorProperty, Enum.GetName(typeof(EntityType), elt.Concept), uuidProperty, elt.UuidValue);
                    }

                    foreach (var elt in c_matchedHosts)
                    {
                        elt.exportPropertyLines(strmWriter, indicatorProperty, Enum.GetName(typeof(EntityType), elt.Concept), uuidProperty, elt.UuidValue);
                    }
                    foreach (var elt in c_newHosts)
                    {
                        elt.exportPropertyLines(strmWriter, indicatorProperty, Enum.GetName(typeof(EntityType), elt.Concept), uuidProperty, elt.UuidValue);
                    }
                }
                foreach (var rel in c_matchedRelations)
                {   
                    // Relations write their properties with the indicator and their own tag value.
                    rel.exportPropertyLines(strmWriter, indicatorProperty, rel.TagValue);
                }
                foreach (var rel in c_newRelations)
                {
                    rel.exportPropertyLines(strmWriter, indicatorProperty, rel.TagValue);
                }
            }
            catch (Exception e)
            {
                success = false;
                OutputLog.PROCESS_EXCEPTION("Error while saving relations", e);
            }
            finally
            {
                if (strmWriter != null && strmWriter.BaseStream != null)
                {
                    strmWriter.Close();
                }
            }
            
            return success;
        }


        private static void doRelationships(List<ArchiItem> items)
        {
            foreach (ArchiItem item in items)
            {
            }
        }
    }
}
