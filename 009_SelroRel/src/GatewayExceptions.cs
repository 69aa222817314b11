using System;
using System.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Net.Security;
using System.ComponentModel;
using System.Collections.Generic;
using System.Security.Principal;

namespace SelroRel
{
    /// <summary>
    /// Per-intermediary HTTP routing exceptions: user-chosen ones stored in the DB, and ones
    /// inferred from the policy and rebuilt each policy pass.
    /// </summary>
    public class GatewayExceptions
    {
        private IntermediaryEntity m_owner;

        // set when an inferred routing has been removed
        private bool m_removalCandidatesRoutings = false;

        // value is : intermediaryName, intermediaryGivenId, endpointResolutionPath, created, protectedURL
        // key is EndpointRegistry instance
        public Dictionary<EndpointRegistry, Tuple<string, string, string, string, string>> UsersHttpRoutings { get; private set; } = new Dictionary<EndpointRegistry, Tuple<string, string, string, string, string>>();
        // This is for those assumed given the policy, and this shall be removed if there is now a user defined one
        public Dictionary<EndpointRegistry, Tuple<string, string, string, string, string>> InferredRoutings { get; private set; } = new Dictionary<EndpointRegistry, Tuple<string, string, string, string, string>>();

        /// <summary>
        /// Collects this pass's inferred routings; PrepareForPolicyInferred resets it and
        /// ProcessPolicyInferred moves its entries into InferredRoutings.
        /// </summary>
        private Dictionary<EndpointRegistry, string> m_newPolicyInferredRoutings = new Dictionary<EndpointRegistry, string>();

        public GatewayExceptions(IntermediaryEntity owner)
        {
            m_owner = owner;
        }

        // --------------------- handle USER defined routings ----------------
        public void AddUserDefinedRouting(EndpointRegistry ep, Tuple<string, string, string, string, string> tp)
        {
            addExceptionForEndpoint(ep, tp, UsersHttpRoutings, "User defined HTTP routing");
        }

        // These are added by the deducting from the policy, and do not save a record in the DB (it will be a bit wierd in the exceptional case we first have a user defined false and that funciton is not calculated until after save of the DB...)
        public void AddInferredRouting(EndpointRegistry ep, Tuple<string, string, string, string, string> tp)
        {
            addExceptionForEndpoint(ep, tp, InferredRoutings, "Inferred HTTP routing");
        }

        private void addExceptionForEndpoint(EndpointRegistry ep, Tuple<string, string, string, string, string> tp, Dictionary<EndpointRegistry, Tuple<string, string, string, string, string>> dict, string dictName)
        {
            // Duplicates replace the older entry, logged as an error so the overwrite is visible.
            if (!dict.ContainsKey(ep))
                dict.Add(ep, tp);
            else
            {
                dict[ep] = tp;
                OutputLog.LOG(dictName + " overwritten for the endpoint id=" + ep.IntermediaryGivenId, OutputLog.LOG_TYPE.ERROR);
            }
        }

        // Please verify that the current choice is among the routings defined in the policy...
        public bool VerifyMultipleRoutings(EndpointRegistry ep, List<string> routingsFromPolicy, out bool found)
        {
            Tuple<string, string, string, string, string> currentChoice;
            if (!UsersHttpRoutings.TryGetValue(ep, out currentChoice))
            {
                found = false;
                return false;
            }
            found = true;   // user choice in DB
            // Only a user choice whose URL (Item5) is still among the policy routings counts as
            // valid, compared ignoring case.
            if (routingsFromPolicy.Find(s => s.Equals(currentChoice.Item5, StringComparison.OrdinalIgnoreCase)) == null)
            {
                return false;
            }

            return true;    // old choice is valid with current policy
        }

        public bool HasUserDefinedRouting(EndpointRegistry ep)
        {
            return UsersHttpRoutings.ContainsKey(ep);
        }

        public bool TryGetReplacementRouting(EndpointRegistry ep, out string protectedUrl, out bool foundInInferred)
        {
            Tuple<string, string, string, string, string> tp;
            // Inferred routings take precedence over user-defined ones for the same endpoint.
            if (InferredRoutings.TryGetValue(ep, out tp))
            {
                protectedUrl = tp.Item5;    // [m_owner.Name,m_givenId,fullResPath,created,url]
                foundInInferred = true;
                return true;
            }
            foundInInferred = false;
            if (UsersHttpRoutings.TryGetValue(ep, out tp))
            {
                protectedUrl = tp.Item5;    // [m_owner.Name,m_givenId,fullResPath,created,url]
                return true;
            }
            protectedUrl = null;
            return false;
        }

        // It HAS to be one
        public bool TryGetUserRouting(EndpointRegistry ep, out string protectedUrl)
        {
            Tuple<string, string, string, string, string> tp;

            if (UsersHttpRoutings.TryGetValue(ep, out tp))
            {
                protectedUrl = tp.Item5;    // [m_owner.Name,m_givenId,fullResPath,created,url]
                return true;
            }
            protectedUrl = null;
            return false;
        }

        public void RemoveInferredRouting(EndpointRegistry ep)
        {
            // Sets the flag even if the endpoint had no inferred routing, which still makes the
            // next ProcessPolicyInferred save.
            m_removalCandidatesRoutings = true;
            InferredRoutings.Remove(ep);
        }

        public void PrepareForPolicyInferred()
        {
            m_newPolicyInferredRoutings = new Dictionary<EndpointRegistry, string>();
        }

        public bool ValidateAndCorrect()
        {
            bool requiredDbSave = false;

            // Shall User exceptioned endpoints still be exceptioned?
            List<EndpointRegistry> notExceptionedRoutings = new List<EndpointRegistry>();
            foreach (var ep in UsersHttpRoutings.Keys)
            {
                // A user routing is kept only while the endpoint still has a policy offering
                // multiple HTTP routings.
                if (ep.Policy == null || ep.PolicyAccessInfo == null || ep.PolicyAccessInfo.MultipleHttpRoutings == null)
                {
                    OutputLog.LOG("Removed user defined routing for: " + ep.DisplayName + "(" + ep.IntermediaryGivenId + ") (DB save needed)", OutputLog.LOG_TYPE.INFO);
                    notExceptionedRoutings.Add(ep);
                    requiredDbSave = true;
                }
            }
            // Removal happens in a second loop because a dictionary cannot be changed while its
            // keys are being enumerated.
            foreach (var r in notExceptionedRoutings)
            {
                UsersHttpRoutings.Remove(r);
            }

            return requiredDbSave;
        }

        // This is for those "deduced" from the policy
        public void SetAddPolicyInferredRouting(EndpointRegistry ep, string url)
        {
            // The old inferred entry is removed first so the Add in ProcessPolicyInferred does not
            // hit a duplicate key.
            if (InferredRoutings.ContainsKey(ep))
            {
                RemoveInferredRouting(ep);
            }
             // Adding the same endpoint twice in one pass throws, since this uses Add.
             m_newPolicyInferredRoutings.Add(ep, url);
        }

        // the bool indicate if there has been DB changes written, in which case these are done too
        public void ProcessPolicyInferred(out bool requiredDbSave, out string messages)
        {
            bool save = m_removalCandidatesRoutings;
            m_removalCandidatesRoutings = false;

            messages = "";
            string createdString = "Created in a session of: " + WindowsIdentity.GetCurrent().Name;

            if (m_newPolicyInferredRoutings.Count > 0)
            {
                foreach (var kv in m_newPolicyInferredRoutings)
                {
                    var ep = kv.Key;
                    var t = new Tuple<string, string, string, string, string>(ep.Intermediary.Name, ep.IntermediaryGivenId, ep.ResolutionPath, createdString, kv.Value);
                    // Throws if an inferred routing for this endpoint was added after the pass
                    // began without going through SetAddPolicyInferredRouting.
                    InferredRoutings.Add(ep, t);
                }

                save = true;
            }

            requiredDbSave = save;

            if (save)
            {
                // The owner gets the whole inferred set whenever anything was added or removed,
                // not just the changes.
                m_owner.ReplaceInferredRoutings(InferredRoutings.Values);
                messages += "Inferred HTTP routing changed. ";
            }
        }
    }
}
