/*
 * Works out, for one endpoint, which deployed applications its access policy allows, and compares
 * them with the endpoint's recorded consuming links. ProcessRestrictions turns the whitelist
 * entries into hosts and policy keys and gathers candidate applications. It tests each candidate
 * against the preset algorithm and the custom keys, then sorts the results into policy-stage lists
 * and deletion candidates before copying them into the public lists. ProcessLogRecords rebuilds
 * the public lists from those policy-stage lists plus consume-log evidence, so it relies on an
 * earlier ProcessRestrictions. SetRestrictions must come first, because most methods read
 * m_accessInfo without a null check.
 */
using ApiUseInfo;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SelroRel
{
    public class EndpointPolicy : Entity
    {
		/// <summary>
		/// Message thrown by the parameterless constructor, so an instance can only be built with
		/// an endpoint and a domain.
		/// </summary>
		private const string constructorException = "Constructor parameters are required";
        /// <summary>
        /// Domain used to create hosts and keys and to find the deployments of non-deployment
        /// applications.
        /// </summary>
        private ServiceDomainEntity m_serviceDomain = null;
        private EndpointRegistry m_endpoint = null;
        /// <summary>
        /// Whitelist and algorithm settings given by SetRestrictions; null until then.
        /// </summary>
        private EndpointAccessInfo m_accessInfo = null;
		/// <summary>
		/// The four static grid lists are parallel, one entry per column, six columns in all, and
		/// each getter returns a new list on every read.
		/// </summary>
		public static List<string> GridColumnNames { get => new List<string>() { "owner", "applicatie", "service",
                "id",
                "ipFilter",
                "comment" }; }
		/// <summary>
		/// All six columns are read-only.
		/// </summary>
		public static List<bool> GridColumnWritable { get => new List<bool>() { false, false, false, false, false, false }; }
		public static List<GridCellCode> GridColumnTypes { get => new List<GridCellCode>() { GridCellCode.Text, GridCellCode.Text, GridCellCode.Text,
                GridCellCode.Text,
                GridCellCode.Text,
                GridCellCode.Text }; }
        public static List<string> GridHeaders { get => new List<string>() { "Owner", "Appl", "Service",
                "Id",
                "IP list",
                "Comments" }; }
		/// <summary>
		/// Applications that matched during the last run; ProcessLogRecords also adds every
		/// application found behind a logged host.
		/// </summary>
		private List<ApplEntity> m_allowedApplications = new List<ApplEntity>();
		private List<LinkEntity> m_registeredUse = new List<LinkEntity>();
		/// <summary>
		/// Existing links whose consumer is no longer allowed and that carry no User source bit.
		/// </summary>
		private List<LinkEntity> m_deletedUse = new List<LinkEntity>();
		private List<UnregisteredApp> m_unregisteredUse = new List<UnregisteredApp>();
		private List<HostEntity> m_undefinedUseIp = new List<HostEntity>();
		private List<PolicyKey> m_undefinedUseKey = new List<PolicyKey>();
		/// <summary>
		/// Lists ending in Pol hold what the policy run found and are kept across
		/// ProcessLogRecords, which clears only the public and Log lists and then merges.
		/// </summary>
		private List<LinkEntity> m_registeredUsePol = new List<LinkEntity>();
        private List<UnregisteredApp> m_unregisteredUsePol = new List<UnregisteredApp>();
		private List<HostEntity> m_undefinedUseIpPol = new List<HostEntity>();
		private List<PolicyKey> m_undefinedUseKeyPol = new List<PolicyKey>();
		/// <summary>
		/// Lists ending in Log hold what consume records show and are rebuilt by each
		/// ProcessLogRecords call.
		/// </summary>
		private List<LinkEntity> m_registeredUseLog = new List<LinkEntity>();
        private List<ApplEntity> m_unregisteredUseLog = new List<ApplEntity>();
        private List<HostEntity> m_undefinedUseLog = new List<HostEntity>();

        public EndpointRegistry Endpoint 
		{
			get
			{
				return m_endpoint;
			}
		}
		public List<ApplEntity> AllowedRuntimeApps
		{
			get
			{
				return m_allowedApplications;
			}
		}
		public List<LinkEntity> RegisteredUse
		{
			get
			{
				return m_registeredUse;
			}
		}

		public List<LinkEntity> DeletedUse
		{
			get
			{
				return m_deletedUse;
			}
		}

		public List<UnregisteredApp> UnregisteredUse
		{
			get
			{
				return m_unregisteredUse;
			}
		}

		public List<HostEntity> UndefinedUseIp
		{
			get
			{
				return m_undefinedUseIp;
			}
		}

		public List<PolicyKey> UndefinedUseKey
		{
			get
			{
				return m_undefinedUseKey;
			}
		}

        public EndpointAccessInfo AccessInfo
        {
            get { return m_accessInfo; }
        }

        /// <summary>
        /// Compares two traces element by element in order; lists of different length are unequal
        /// at once, and equal lists need the same code and text at every position.
        /// </summary>
        public static bool TracesEqual(List<Tuple<MatchingCode, string>> T1, List<Tuple<MatchingCode, string>> T2)
        {
            if (T1.Count != T2.Count)
                return false;

            for (int i = 0; i < T1.Count; i++)
            {
                if (T1[i].Item1 != T2[i].Item1 || T1[i].Item2 != T2[i].Item2)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Tracing is a static switch on AccessAssertion, so it is turned on only around this one
        /// evaluation, and the trace is fetched before it is turned off again.
        /// </summary>
        public static bool MatchAlgorithmAndTrace(EndpointAccessInfo accessPolicy, ApplEntity appl, out List<System.Tuple<MatchingCode, string>> trace)
        {
            AccessAssertion.SET_TRACING(true);

            bool retVal = MatchAlgorithm(accessPolicy, appl);

            trace = AccessAssertion.FETCH_TRACE();

            AccessAssertion.SET_TRACING(false);

            return retVal;
        }

        /// <summary>
        /// The policy's algorithm index picks a preset algorithm, whose assertions are OR-ed: the
        /// loop stops at the first one that matches the application's IP addresses, ranges or
        /// certificates. An algorithm with no assertions gives false.
        /// </summary>
        public static bool MatchAlgorithm(EndpointAccessInfo accessPolicy, ApplEntity appl)
        {
            AccessAlgorithm algo = AccessRestriction.PresetAlgorithms[accessPolicy.AccessAlgorithmIdx];

            bool match = false;

            foreach (AccessAssertion assertion in algo.Assertions)
            {
                if (assertion.Match(accessPolicy, appl.ApiUseArguments.IpAddresses, appl.ApiUseArguments.IpRanges, appl.ApiUseArguments.Certificates))
                {
                    match = true;
                    break;
                }
            }

            return match;
        }

        public void SetRestrictions(EndpointAccessInfo accessInfo)
        {
            m_accessInfo = accessInfo;
        }

        /// <summary>
        /// Throws on every call, so the parameterless form can't produce an object.
        /// </summary>
        public EndpointPolicy()
        {
            throw new Exception(constructorException);
        }

        public EndpointPolicy(EndpointRegistry endpoint, ServiceDomainEntity domain)
		{
			m_endpoint = endpoint;
			// Stores a back-reference on the endpoint, so code holding only the endpoint can reach
			// its policy.
			endpoint.Tag = this;
			m_serviceDomain = domain;
		}

		/// <summary>
		/// Recomputes every policy result from m_accessInfo; addresses listed in addressesToIgnore
		/// are skipped when hosts are gathered.
		/// </summary>
		public void ProcessRestrictions(List<string> addressesToIgnore = null)
		{
            // Passing true also clears the Pol lists, so nothing from an earlier run survives.
            clearUses(true);

			List<PolicyKey> allowedKeys = new List<PolicyKey>();
            List<PolicyKey> allowedCustomKeys = new List<PolicyKey>();
			List<HostEntity> allowedHosts = new List<HostEntity>();
            List<ApplEntity> appsRuntUseDB = new List<ApplEntity>();

            appsRuntUseDB.AddRange(m_endpoint.ConsumedByApplications);

            // Runs before the whitelist steps, so the message-bus link already has its MessagePush
            // bit when resolveAll_NEW picks links to delete, and is kept.
            if (m_accessInfo.InternalPushMessages)
            {
                resolveMessagePush(appsRuntUseDB);
            }

            doAddresses(m_accessInfo.IpList, addressesToIgnore, allowedHosts);
            doAddresses(m_accessInfo.IpList2, addressesToIgnore, allowedHosts);
            doCertificates(m_accessInfo.CertKeyList, allowedKeys);
            doCertificates(m_accessInfo.CertKeyList2, allowedKeys);
            // IP ranges become policy keys, not hosts, so they are resolved through key
            // applications like certificates.
            doRanges(m_accessInfo.IpRangeList, allowedKeys);
            doCustomKeys(m_accessInfo.CustomKeyList, allowedCustomKeys);
            // Custom keys go into allowedKeys as well, so their applications become candidates;
            // the separate list is also passed on so resolveRestriction_NEW can match against
            // them.
            allowedKeys.AddRange(allowedCustomKeys);
            resolveAll_NEW(allowedKeys, allowedHosts, allowedCustomKeys);

            // The public lists were cleared by clearUses, so after this they hold exactly the
            // policy-stage results.
            m_registeredUse.AddRange(m_registeredUsePol);
            m_unregisteredUse.AddRange(m_unregisteredUsePol);
            m_undefinedUseIp.AddRange(m_undefinedUseIpPol);
            m_undefinedUseKey.AddRange(m_undefinedUseKeyPol);
        }

        /// <summary>
        /// The policy flag decides whether the Pol lists are cleared too; the public lists and
        /// deletion candidates are cleared in every case.
        /// </summary>
        private void clearUses(bool policy)
        {
            m_allowedApplications.Clear();
            m_deletedUse.Clear();
            m_registeredUse.Clear();
            m_unregisteredUse.Clear();
            m_undefinedUseIp.Clear();
            m_undefinedUseKey.Clear();
            if (policy)
            {
                m_registeredUsePol.Clear();
                m_unregisteredUsePol.Clear();
                m_undefinedUseIpPol.Clear();
                m_undefinedUseKeyPol.Clear();
            }
        }

        /// <summary>
        /// Gathers candidate applications from keys and hosts, marks links whose consumer is no
        /// longer a candidate for deletion, then tests each candidate in turn.
        /// </summary>
        private void resolveAll_NEW(List<PolicyKey> allowedKeys, List<HostEntity> allowedHosts, List<PolicyKey> allowedCustomKeys)
        {
            List<ApplEntity> allowedApps = new List<ApplEntity>();

            foreach (PolicyKey key in allowedKeys)
            {
                if (key.Applications.Count == 0) //Key does not relate to any application
                {
                    m_undefinedUseKeyPol.Add(key);
                    continue;
                }

                // A deployment-realm key names deployed applications directly; for any other realm
                // each application is expanded into its deployments in this service domain.
                if (key.EntityRealm == Realm.Deployment)
                {
                    allowedApps.AddRange(key.Applications);
                }
                else
                {
                    foreach (ApplEntity app in key.Applications)
                    {
                        allowedApps.AddRange(app.DeployedInDomain(m_serviceDomain));
                    }
                }
            }

            foreach (HostEntity host in allowedHosts)
            {
                if (host.Applications.Count == 0)
                {
                    m_undefinedUseIpPol.Add(host);
                }
                else
                {
                    allowedApps.AddRange(host.Applications);
                }
            }

            allowedApps = allowedApps.Distinct().ToList(); //Every allowed application, once

            // A link whose source bits include User or MessagePush is never put on the deletion
            // list here, even when its consumer is not a candidate.
            foreach (LinkEntity link in m_endpoint.ConsumedBy)  //Existing uses to delete (neither User nor MessagePush source)
            {
                if (!allowedApps.Contains(link.Consumer))
                {
                    if ((link.RelationSourcePolicy & (SourcePolicy.User | SourcePolicy.MessagePush)) == 0)
                        if (!m_deletedUse.Contains(link))
                            m_deletedUse.Add(link);
                }
            }

            // With no candidates nothing else is done; deletion candidates found above stay on the
            // list.
            if (allowedApps.Count == 0)
            {
                return;
            }

            foreach (ApplEntity appl in allowedApps)    //Follow the algorithm to check each candidate use
            {
                resolveRestriction_NEW(appl, allowedCustomKeys);
            }
        }

        /// <summary>
        /// Sets match when the algorithm or any custom key accepts the application, and collects
        /// the sources that gave the match as SourcePolicy flags.
        /// </summary>
        private void resolveRestriction_NEW(ApplEntity appl, List<PolicyKey> allowedCustomKeys)
        {
            AccessAlgorithm algo = AccessRestriction.PresetAlgorithms[m_accessInfo.AccessAlgorithmIdx];

            ApplEntity cons = appl.Application;

            bool match = false;
            bool matchAlg = false;
            SourcePolicy newSourcePolicy = SourcePolicy.None;

            // Unlike MatchAlgorithm, the loop does not stop early, but any number of matching
            // assertions sets the same flags.
            foreach (AccessAssertion assertion in algo.Assertions)
            {
                if (assertion.Match(m_accessInfo, appl.ApiUseArguments.IpAddresses, appl.ApiUseArguments.IpRanges, appl.ApiUseArguments.Certificates))
                {
                    newSourcePolicy |= SourcePolicy.PolicyAlgorithm;
                    match = true;
                    matchAlg = true;
                }
            }

            foreach (PolicyKey key in allowedCustomKeys)
            {
                bool matchUnit = false;

                // Deployment-realm keys are compared with the deployed application itself, other
                // keys with appl.Application. For example, a key whose applications include only
                // the non-deployment application matches each of its deployments through that
                // application.
                if (key.EntityRealm == Realm.Deployment)
                {
                    matchUnit |= key.Applications.Contains(appl);
                }
                else
                {
                    matchUnit |= key.Applications.Contains(cons);
                }

                match |= matchUnit;

                if (matchUnit)
                    newSourcePolicy |= (SourcePolicy)key.Kind;
            }

            if (match)
            {
                if (!m_allowedApplications.Contains(appl))
                {
                    m_allowedApplications.Add(appl);
                }
            }

			// Called whether or not there was a match, since an existing link that no longer
			// matches must be withdrawn.
			resolveRestriction2_NEW(appl, newSourcePolicy, match, matchAlg);
        }

        /// <summary>
        /// Applies the outcome for one application: it updates or withdraws an existing link, or
        /// records an unregistered use when there is no link.
        /// </summary>
        private void resolveRestriction2_NEW(ApplEntity appl, SourcePolicy newLinkSource, bool match, bool matchAlg)
        {
            LinkEntity current = m_endpoint.ConsumedBy.Find(l => l.Consumer == appl); //Retrieve existing use, if any
            if (current != null)
            {
                if (match)
                {
                    // The first match in a run sets the link's sources; later calls for the same
                    // link in that run leave them as they are.
                    if (!m_registeredUsePol.Contains(current))
                    {
                        m_registeredUsePol.Add(current);
						// Keeps only the User bit and then adds the new sources. For example, a
						// link with User and PolicyAlgorithm that now matches only a custom key
						// ends with User and that key's flag.
						current.RelationSourcePolicy &= SourcePolicy.User;
						current.RelationSourcePolicy |= newLinkSource;
                        if (matchAlg)
                        {
							// Records which preset algorithm accepted the link, only when the
							// algorithm itself matched.
							current.RelationSourceAlgorithmIdx = m_accessInfo.AccessAlgorithmIdx;
						}
                    }
                }
                else
                {
                    // The withdrawal change is recorded on every non-matching link, but only links
                    // without the User bit become deletion candidates.
                    current.AddChange(LinkStatus.AccessPolicyWithdrawn);
                    if ((current.RelationSourcePolicy & SourcePolicy.User) == 0)
                    {
                        if (!m_deletedUse.Contains(current))
                            m_deletedUse.Add(current);
                    }
                }
            }
            else
            {
                if (!match)
                    return;

                // One entry is kept per application; a further match ORs its sources into that
                // entry.
                UnregisteredApp upol = m_unregisteredUsePol.Find(delegate (UnregisteredApp ua) { return ua.Application == appl; });

                if (upol == null)
                {
                    UnregisteredApp ua = new UnregisteredApp() { Application = appl, PolicySource = newLinkSource };
                    m_unregisteredUsePol.Add(ua);
                }
                else
                {
                    upol.PolicySource |= newLinkSource;
                }
            }
        }

        /// <summary>
        /// Treats the intermediary's infrastructure component as an allowed consumer with source
        /// MessagePush, bypassing the algorithm. If there is no component, a critical message is
        /// logged and nothing is recorded. The list argument is not read here.
        /// </summary>
        private void resolveMessagePush(List<ApplEntity> appsRuntimeUseDB)
		{
            ApplEntity msgBus = m_endpoint.Intermediary.InfraComponent;

            if (msgBus == null)
            {
                OutputLog.LOG("--Missing infra Component for " + m_endpoint.Intermediary.Name, OutputLog.LOG_TYPE.CRITICAL);
                return;
            }

            resolveRestriction2_NEW(msgBus, SourcePolicy.MessagePush, true, false);
		}

		/// <summary>
		/// Turns whitelisted IP entries into hosts, creating them where needed, and adds each host
		/// once to allowedHosts.
		/// </summary>
		private void doAddresses(List<AccessRestriction> whiteList, List<string> addressesToIgnore, List<HostEntity> allowedHosts)
		{
			if (whiteList == null || whiteList.Count == 0)
			{
				return;
			}

			// The foreach casts each entry to IpRestriction, so this list must hold only that
			// type.
			foreach (IpRestriction alloed in whiteList)
			{
				if (!string.IsNullOrWhiteSpace(alloed.IpNumber))
				{
					if (addressesToIgnore == null || !addressesToIgnore.Contains(alloed.IpNumber))
					{
						HostEntity host;
						AddressEntity address;
						host = SoaBrowser.GetOrCreateHost(m_serviceDomain, alloed.IpNumber, " new ip - policy: " + m_endpoint.ToString(), out address, alloed.Comment);
						// Marks the host as required by a policy and records this endpoint against
						// the address.
						host.IsRequiredByPolicy = true;
						host.TouchFromPolicy(alloed.IpNumber, m_endpoint);
						if (!allowedHosts.Contains(host))
						{
							allowedHosts.Add(host);
						}
					}
				}
			}
		}

		/// <summary>
		/// Resolves each non-blank certificate key to a policy key, created where needed, and
		/// records this endpoint as a source. Duplicates are not filtered here; resolveAll_NEW
		/// applies Distinct to the applications instead.
		/// </summary>
		private void doCertificates(List<AccessRestriction> whiteList, List<PolicyKey> allowedKeys)
		{
			if (whiteList == null || whiteList.Count == 0)
			{
				return;
			}

			foreach (AccessRestriction allowed in whiteList)
			{
				if (!string.IsNullOrWhiteSpace(allowed.Key))
				{
					PolicyKey cert = SoaBrowser.GetOrCreatePolicyKey(allowed, m_serviceDomain);
					cert.AddSource(m_endpoint);
					allowedKeys.Add(cert);
				}
			}
		}

		private void doRanges(List<AccessRestriction> whiteList, List<PolicyKey> allowedKeys)
		{
			if (whiteList == null || whiteList.Count == 0)
			{
				return;
			}

			// The foreach casts to IpRangeRestriction, so the list must hold only range entries.
			foreach (IpRangeRestriction ipRange in whiteList)
			{
				if (!string.IsNullOrWhiteSpace(ipRange.IpRange))
				{
					PolicyKey range = SoaBrowser.GetOrCreatePolicyKey(ipRange, m_serviceDomain);
					range.AddSource(m_endpoint);
					allowedKeys.Add(range);
				}
			}
		}
		
		/// <summary>
		/// Same steps as doCertificates, but the keys go to the separate custom-key list.
		/// </summary>
		private void doCustomKeys(List<AccessRestriction> whiteList, List<PolicyKey> allowedCustomKeys)
		{
			if (whiteList == null || whiteList.Count == 0)
			{
				return;
			}

			foreach (AccessRestriction customKey in whiteList)
			{
				if (!string.IsNullOrWhiteSpace(customKey.Key))
				{
					PolicyKey cert = SoaBrowser.GetOrCreatePolicyKey(customKey, m_serviceDomain);
					cert.AddSource(m_endpoint);
					allowedCustomKeys.Add(cert);
				}
			}
		}

		//Log
		public void ProcessLogRecords(List<ServiceConsumeRecord> records)
		{
			List<HostEntity> lHosts = new List<HostEntity>();

			m_registeredUse.Clear();
			m_unregisteredUse.Clear();
            m_undefinedUseIp.Clear();
			m_undefinedUseKey.Clear();
            m_registeredUseLog.Clear();
            m_unregisteredUseLog.Clear();
            m_undefinedUseLog.Clear();

            _ = m_serviceDomain.DeployedApplications;

			List<ApplEntity> appsLog = new List<ApplEntity>();

			foreach (ServiceConsumeRecord record in records)
			{
				HostEntity lHost;
				AddressEntity lAddress;

				// Each invoker address is turned into a host, created where needed, and added once
				// to lHosts.
				lHost = SoaBrowser.GetOrCreateHost(m_serviceDomain, record.InvokerAddress, " new ip address in LogDB", out lAddress, null);
				lHost.IsRequiredByPolicy = true;

				if (!lHosts.Contains(lHost))
				{
					lHosts.Add(lHost);
				}
			}
			// Starts from the endpoint's recorded consumers, so logged applications can be split
			// into registered and unregistered ones.
			appsLog.AddRange(m_endpoint.ConsumedByApplications);
			foreach (HostEntity host in lHosts)
			{
				if (host.Applications.Count == 0)
				{
					m_undefinedUseLog.Add(host);
				}
				foreach (ApplEntity appl in host.Applications)
				{
					if (!m_allowedApplications.Contains(appl))
						m_allowedApplications.Add(appl);

					if (appsLog.Contains(appl))
					{
						m_registeredUseLog.Add(m_endpoint.ConsumedBy.Find(delegate (LinkEntity ga) { return ga.Consumer == appl; }));
						// Removing the application means its link goes into the registered log
						// only once.
						appsLog.Remove(appl);
					}
					else
					{
                        if (!m_unregisteredUseLog.Contains(appl))
                            m_unregisteredUseLog.Add(appl);
					}
				}
			}
            // Policy and log registrations are appended one after the other, with no duplicate
            // check between the two lists.
            m_registeredUse.AddRange(m_registeredUsePol);
            m_registeredUse.AddRange(m_registeredUseLog);
            m_unregisteredUse.AddRange(m_unregisteredUsePol);
            foreach (ApplEntity appl in m_unregisteredUseLog)
            {
                // An application seen only in the log is added with no policy source, and only if
                // the policy run did not already list it.
                if (!m_unregisteredUse.Exists(ua => ua.Application == appl))
                    m_unregisteredUse.Add(new UnregisteredApp() { Application = appl, PolicySource = SourcePolicy.None });
            }
            m_undefinedUseIp.AddRange(m_undefinedUseIpPol);
            foreach (HostEntity host in m_undefinedUseLog)
            {
                if (!m_undefinedUseIp.Contains(host))
                    m_undefinedUseIp.Add(host);
            }
            m_undefinedUseKey.AddRange(m_undefinedUseKeyPol);
        }

        /// <summary>
        /// Drops every trace of a deployed application from the allowed, registered, deleted and
        /// unregistered lists, and returns true if any list held it. Any other realm throws.
        /// </summary>
        public bool NotifyConsumingRelDeleted(ApplEntity deployedAppl)
    {
        if (deployedAppl.EntityRealm != Realm.Deployment)
            throw new Exception("Not the Deployment realm in EndpointPolicy: NotifyConsumingRelDeleted");

        bool wasInList = false;
        wasInList |= m_allowedApplications.Remove(deployedAppl);
        // FindAll returns a separate list, so removing from m_registeredUse inside the loop is
        // allowed.
        foreach (LinkEntity link in m_registeredUse.FindAll(l => l.Consumer == deployedAppl))
        {
            m_registeredUse.Remove(link);
            wasInList = true;
        }
        foreach (LinkEntity link in m_deletedUse.FindAll(l => l.Consumer == deployedAppl))
        {
            m_deletedUse.Remove(link);
            wasInList = true;
        }
        wasInList |= m_unregisteredUse.RemoveAll(ua => ua.Application == deployedAppl) > 0;
        return wasInList;
    }

        /// <summary>
        /// Removes the link only from the public registered list; m_registeredUsePol is not
        /// touched.
        /// </summary>
        public bool NotifyRuntimeUseDeleted(LinkEntity link)
        {
            if (link.EntityRealm != Realm.Deployment)
                throw new Exception("Not the Deployment realm in EndpointPolicy: NotifyRuntimeUseDeleted");

            return m_registeredUse.Remove(link);
        }

        /// <summary>
        /// Sums the entries of all six whitelists; a null list counts as zero.
        /// </summary>
        private int whitelistsEntriesCount()
        {
            int entriesCount = 0;

            if (m_accessInfo.IpList != null)
                entriesCount += m_accessInfo.IpList.Count;
            if (m_accessInfo.IpList2 != null)
                entriesCount += m_accessInfo.IpList2.Count;
            if (m_accessInfo.IpRangeList != null)
                entriesCount += m_accessInfo.IpRangeList.Count;
            if (m_accessInfo.CustomKeyList != null)
                entriesCount += m_accessInfo.CustomKeyList.Count;
            if (m_accessInfo.CertKeyList != null)
                entriesCount += m_accessInfo.CertKeyList.Count;
            if (m_accessInfo.CertKeyList2 != null)
                entriesCount += m_accessInfo.CertKeyList2.Count;

            return entriesCount;
        }

        /// <summary>
        /// Fills a grid of at least three columns with one optional status row followed by one row
        /// per whitelist entry. Returns false after logging if anything throws.
        /// </summary>
        public bool PopulateWhitelistDataGrid(DataGridView grid, string toHighlight = null) //string toHighlight : highlight the cell after populating
        {
            grid.Tag = this;

            string textToHighlight = toHighlight;

            try
            {
                grid.Rows.Clear();
                // The grid is hidden and auto-sizing is turned off while rows are written; the
                // finally block shows it again and resumes layout even after an error.
                grid.Visible = false;
                grid.SuspendLayout();

                grid.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
                grid.RowHeadersVisible = false;
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
                grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;

                int entriesCount = whitelistsEntriesCount();

                grid.Columns[1].HeaderText = "Identifier";
                grid.Columns[2].HeaderText = "Whitelist comment";

                grid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                grid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                grid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;

                int rowIndex = 0;
                int selIndex = -1;

                // An open policy gets a pink status row at index 0, so entries start at row 1. For
                // example, two certificates and one IP give RowCount 4: OPEN, then rows 1 to 2 and
                // row 3.
                if (m_accessInfo.IsOpen)
                {
                    grid.RowCount = entriesCount + 1;

                    grid.Rows[rowIndex].Cells[0].Value = "OPEN";
                    grid.Rows[rowIndex].Cells[1].Value = "";
                    grid.Rows[rowIndex].Cells[2].Value = "";

                    grid.Rows[rowIndex].Cells[0].Style = c_styleS;
                    grid.Rows[rowIndex].Cells[1].Style = c_styleS;
                    grid.Rows[rowIndex].Cells[2].Style = c_styleS;

                    rowIndex = 1;
                }
                else if (m_accessInfo.AccessAlgorithmIdx == 0 && (entriesCount == 0 || m_accessInfo.AnyPluginIgnored))
                {
                    grid.RowCount = entriesCount + 1;

                    grid.Rows[rowIndex].Cells[0].Value = (entriesCount == 0 ? "BLOCKED" : " ---- ");
                    if (m_accessInfo.AnyPluginIgnored)
                    {
                        grid.Rows[rowIndex].Cells[1].Value = "Some Rules";
                        grid.Rows[rowIndex].Cells[2].Value = "Invalidated due to plug-in exclusions: [" + m_accessInfo.PluginIgnoredMask.ToString() + "]";
                    }
                    else
                    {
                        grid.Rows[rowIndex].Cells[1].Value = "";
                        grid.Rows[rowIndex].Cells[2].Value = "";
                    }

                    grid.Rows[rowIndex].Cells[0].Style = c_styleS;
                    grid.Rows[rowIndex].Cells[1].Style = c_styleS;
                    grid.Rows[rowIndex].Cells[2].Style = c_styleS;

                    rowIndex = 1;
                }
                else
                {
                    // With no status row, the entries fill the grid from row 0.
                    grid.RowCount = entriesCount;
                }

                //The whitelist
                if (entriesCount > 0)
                {
                    // Lists are written in the order certificates, certificates 2, custom keys,
                    // IPs, IPs 2, ranges. The highlight text is dropped once a row is found, so
                    // only one row is highlighted.
                    rowIndex = appendRows(grid, rowIndex, m_accessInfo.CertKeyList, textToHighlight, c_styleH, "", out selIndex);
                    if (selIndex >= 0)
                        textToHighlight = null;

                    if (m_accessInfo.CertKeyList2 != null)
                    {
                        rowIndex = appendRows(grid, rowIndex, m_accessInfo.CertKeyList2, textToHighlight, c_styleH, " 2", out selIndex);
                        if (selIndex >= 0)
                            textToHighlight = null;
                    }

                    rowIndex = appendRows(grid, rowIndex, m_accessInfo.CustomKeyList, textToHighlight, c_styleH, "", out selIndex);
                    if (selIndex >= 0)
                        textToHighlight = null;

                    rowIndex = appendRows(grid, rowIndex, m_accessInfo.IpList, textToHighlight, c_styleH, "", out selIndex);
                    if (selIndex >= 0)
                        textToHighlight = null;

                    rowIndex = appendRows(grid, rowIndex, m_accessInfo.IpList2, textToHighlight, c_styleH, " 2", out selIndex);
                    if (selIndex >= 0)
                        textToHighlight = null;

                    rowIndex = appendRows(grid, rowIndex, m_accessInfo.IpRangeList, textToHighlight, c_styleH, "", out selIndex);
                    if (selIndex >= 0)
                        textToHighlight = null;
                }

                grid.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.EnableResizing;
                grid.RowHeadersVisible = true;
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;

                grid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                grid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                grid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

                grid.Columns[0].SortMode = DataGridViewColumnSortMode.Automatic;
                grid.Columns[1].SortMode = DataGridViewColumnSortMode.NotSortable;
                grid.Columns[2].SortMode = DataGridViewColumnSortMode.NotSortable;

                // selIndex holds the value from the final appendRows call; if it is non-negative,
                // that row's identifier cell becomes current, otherwise the selection is cleared.
                if (selIndex >= 0)
                    grid.CurrentCell = grid.Rows[selIndex].Cells[1];
                else
                    grid.ClearSelection();

                return true;
            }
            catch (Exception exc)
            {
                OutputLog.PROCESS_EXCEPTION("--Internal Error in EndpointPolicy.PopulateWhitelistDataGrid", exc, false);
                return false;
            }
            finally
            {
                grid.ResumeLayout();
                grid.Visible = true;
            }
        }

        /// <summary>
        /// Shared static styles: green marks a highlighted comment cell, and pink marks the status
        /// row.
        /// </summary>
        private static DataGridViewCellStyle c_styleH = new DataGridViewCellStyle() {BackColor = Color.LightGreen, ForeColor = Color.Black };
        private static DataGridViewCellStyle c_styleS = new DataGridViewCellStyle() { BackColor = Color.LightPink, ForeColor = Color.Black };

        /// <summary>
        /// Writes one row per restriction from index onward and returns the next free row index; a
        /// null list writes nothing. selIdx is the first row whose key equals highlightText, or -1.
        /// </summary>
        private int appendRows(DataGridView grid, int index, List<AccessRestriction> list, string highlightText, DataGridViewCellStyle style1, string keyType, out int selIdx)
        {
            int rowIndex = index;
            selIdx = -1;

            if (list == null)
                return rowIndex;

            foreach (AccessRestriction ar in list)
            {
                // keyType adds a suffix such as " 2" so that entries from the second lists can be
                // told apart.
                grid.Rows[rowIndex].Cells[0].Value = AccessRestriction.RestrictionNames[ar.Type] + keyType;
                grid.Rows[rowIndex].Cells[1].Value = ar.Key;

                if (highlightText != null && selIdx < 0)
                    if (highlightText.Equals(ar.Key))
                    {
                        grid.Rows[rowIndex].Cells[2].Style = style1;
                        selIdx = rowIndex;
                    }

                grid.Rows[rowIndex].Cells[2].Value = ar.Comment;
                rowIndex += 1;
            }
            return rowIndex;
        }

		/// <summary>
		/// Describes the rule: with no extra assertions, only the preset algorithm's text.
		/// Otherwise a " | "-joined list of the algorithm (unless index 0) and each flagged
		/// restriction. For example, index 0 with Ip and Certificate flags yields those two names.
		/// </summary>
		public string RuleText()
		{
            if (m_accessInfo == null)
            {
                return "";
            }

            if (m_accessInfo.ExtAssertions == RestrictionType.None)
            {
                return AccessRestriction.DefPresetAlgorithm(m_accessInfo.AccessAlgorithmIdx);
            }

            List<string> statements = new List<string>();

            if (m_accessInfo.AccessAlgorithmIdx != 0)
            {
                statements.Add(AccessRestriction.DefPresetAlgorithm(m_accessInfo.AccessAlgorithmIdx));
            }

            if ((m_accessInfo.ExtAssertions & RestrictionType.Ip) > 0)
            {
                statements.Add(AccessRestriction.RestrictionNames[RestrictionType.Ip]);
            }

            if ((m_accessInfo.ExtAssertions & RestrictionType.IpRange) > 0)
            {
                statements.Add(AccessRestriction.RestrictionNames[RestrictionType.IpRange]);
            }

            if ((m_accessInfo.ExtAssertions & RestrictionType.Certificate) > 0)
            {
                statements.Add(AccessRestriction.RestrictionNames[RestrictionType.Certificate]);
            }

            return String.Join(" | ", statements);
        }

        /// <summary>
        /// Lists restriction lines with the one matching the item first, then the rest of its list,
        /// then the other lists. IpList2, CertKeyList2 and CustomKeyList are not included.
        /// </summary>
        public string PolicyLinesForRestrictons(Entity item)
        {
            StringBuilder sb = new StringBuilder();

            // The exact runtime type is compared, so a subclass of AddressEntity takes the
            // PolicyKey branch.
            if (item.GetType() == typeof(AddressEntity))
            {
                string address = (item as AddressEntity).Address;

                AccessRestriction ar = m_accessInfo.IpList.Find(r => r.Key == address);

                if (ar == null)
                {
                    return ">>INTERNAL ERROR 1 with: " + item.Name;
                }

                sb.AppendLine(restrictionLine(ar));
                restrictionLinesBut(sb, m_accessInfo.IpList, ar);
                restrictionLines(sb, m_accessInfo.CertKeyList);
                restrictionLines(sb, m_accessInfo.IpRangeList);
            }
            else
            {
                // The error strings are returned in place of the lines, so callers get text in
                // every case.
                PolicyKey pKey = (item as PolicyKey);

                if (pKey == null)
                {
                    return ">>INTERNAL ERROR 2 with: " + item.Name;
                }

                if (pKey.Kind == RestrictionType.Certificate)
                {
                    AccessRestriction ar = m_accessInfo.CertKeyList.Find(r => r.Key == pKey.Identification);

                    if (ar == null)
                    {
                        return ">>INTERNAL ERROR 3 with: " + item.Name;
                    }

                    sb.AppendLine(restrictionLine(ar));
                    restrictionLinesBut(sb, m_accessInfo.CertKeyList, ar);
                    restrictionLines(sb, m_accessInfo.IpRangeList);
                    restrictionLines(sb, m_accessInfo.IpList);
                }
                else
                {
                    // Any key kind other than Certificate is looked up in the IP range list.
                    AccessRestriction ar = m_accessInfo.IpRangeList.Find(r => r.Key == pKey.Identification);

                    if (ar == null)
                    {
                        return ">>INTERNAL ERROR 3 with: " + item.Name;
                    }

                    sb.AppendLine(restrictionLine(ar));
                    restrictionLinesBut(sb, m_accessInfo.IpRangeList, ar);
                    restrictionLines(sb, m_accessInfo.CertKeyList);
                    restrictionLines(sb, m_accessInfo.IpList);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes each restriction in the form ";;;Type;Key|Comment"; the list must not be null.
        /// </summary>
        private void restrictionLines(StringBuilder sb, List<AccessRestriction> resList)
        {
            foreach (AccessRestriction res in resList)
            {
                sb.AppendLine(";;;" + res.Type.ToString() + ";" + res.Key + "|" + res.Comment);
            }
        }

        /// <summary>
        /// Same format, skipping the entry that is the same object as resToSkip, which has already
        /// been written first.
        /// </summary>
        private void restrictionLinesBut(StringBuilder sb, List<AccessRestriction> resList, AccessRestriction resToSkip)
        {
            foreach (AccessRestriction res in resList)
            {
                if (resToSkip != res)
                    sb.AppendLine(";;;" + res.Type.ToString() + ";" + res.Key + "|" + res.Comment);
            }
        }

        private string restrictionLine(AccessRestriction res)
        {
            return ";;;" + res.Type.ToString() + ";" + res.Key + "|" + res.Comment;
        }
    }
}
