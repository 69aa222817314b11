/*
 * Holds one row of a link (pivot) table as a map from column name to database id, and resolves it
 * into an object association. Each Associate method reads two ids from the map, finds the matching
 * entities by IdDB in the lists it is given, and calls the linking method on one of them. A failed
 * lookup is reported through PROCESS_ERROR; a failure in the linking call is copied into
 * m_lastError. For saving, SaveNewToDbRow picks the next id from SoaBrowser based on which keys
 * the map holds, then SaveToDbRow writes every map entry into the DataRow column of the same name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BRIVANIX;

namespace SelroRel
{
    class PivotDbTableEntry : SoaEntity
    {
        /// <summary>
        /// Static, so one list is shared by every instance rather than held per entry.
        /// </summary>
        public static List<PivotDbTableEntry> AllPivotEntries = new List<PivotDbTableEntry>();

        public PivotDbTableEntry() {}

        /// <summary>
        /// The dictionary's keys are column names such as "Server" or "PolicyKey", and its values
        /// are the ids stored in those columns. The same keys later decide which id counter
        /// getNextDbId uses.
        /// </summary>
        public PivotDbTableEntry(Dictionary<string, int> dict)
        {
            m_DBlinks = dict;
        }


        /// <summary>
        /// Returns false if either id is missing from the map, has no matching entity, or the
        /// lookup throws. A missing key makes the dictionary indexer throw KeyNotFoundException,
        /// which the catch below turns into false.
        /// </summary>
        public bool AssociateIntermediary2Host(List<IntermediaryEntity> intermediaries, List<HostEntity> hosts)
        {
            try
            {
                int    intermediaryId = m_DBlinks["Intermediary"];
                int    hostId = m_DBlinks["Server"];
                // List.Find returns the first element whose IdDB matches, or null when none does.
                // Duplicate ids therefore resolve to the earliest entry in the list.
                IntermediaryEntity imd = intermediaries.Find(delegate(IntermediaryEntity imd) { return imd.IdDB == intermediaryId; });
                HostEntity     host = hosts.Find(delegate(HostEntity h) { return h.IdDB == hostId; });

                // The message is built for both sides so the log shows which end of the link is
                // missing. For example, with imd found and host null, it reads "Intermediary:
                // Name(id=3) -- Server: NOT FOUND!".
                if (imd == null || host == null)
                {
                    string imdS = imd == null ? "NOT FOUND!" : imd.Name + "(id=" + intermediaryId + ")";
                    string hostS = host == null ? "NOT FOUND!" : host.Name + "(id=" + hostId + ")";
                    PROCESS_ERROR($"Broken DB link Intermdiary to Server! Intermediary: {imdS} -- Server: {hostS}", true);
                    return false;
                }

                imd.SetHost(host);

                return true;
            }
            catch (Exception ex)
            {
                PROCESS_EXCEPTION("Internal Error in AssociateIntermediary2Host", ex);
                return false;
            }
        }


        /// <summary>
        /// Follows the same lookup pattern as AssociateIntermediary2Host and also returns false on
        /// a broken link. It additionally fails when host.AddAddress rejects the address, and in
        /// that case the host's message is logged with the host's VerboseName appended.
        /// </summary>
        public bool AssociateHost2Address (List<HostEntity> hosts, List<AddressEntity> addresses)
        {
            string           msg;

            try
            {
                int              addressId = m_DBlinks["Address"];
                int              hostId = m_DBlinks["Server"];
                AddressEntity    newAddress = addresses.Find(delegate (AddressEntity adr)    { return adr.IdDB == addressId; });
                HostEntity       host =    hosts.Find(delegate (HostEntity h)       { return h.IdDB == hostId; });

                if (newAddress == null || host == null)
                {
                    string addrS = newAddress == null ? "NOT FOUND!" : newAddress.Name + "(id=" + addressId + ")";
                    string hostS = host       == null ? "NOT FOUND!" : host.Name       + "(id=" + hostId    + ")";
                    PROCESS_ERROR($"Broken DB link Server to Address! Address: {addrS} -- Server: {hostS}", true);
                    return false;
                }
                // msg is assigned only through this out parameter and is read only when AddAddress
                // returns false.
                if (! host.AddAddress(newAddress, out msg))
                {
                    PROCESS_ERROR(msg + " Processing host: " + host.VerboseName, true);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                PROCESS_EXCEPTION("Internal Error in AssociateHost2Address", ex);
                return false;
            }
        }


        /// <summary>
        /// The realm parameter is not read here. Both ids come from the "Application" and
        /// "PolicyKey" columns.
        /// </summary>
        public bool AssociateAppl2PolicyKey(List<ApplEntity> apps, List<PolicyKey> policyKeys, Realm realm)
        {
            try
            {
                int             applId = m_DBlinks["Application"];
                int             keyId = m_DBlinks["PolicyKey"];
                ApplEntity      app = apps.Find(delegate (ApplEntity app) { return app.IdDB == applId; });
                PolicyKey     key = policyKeys.Find(delegate (PolicyKey key) { return key.IdDB == keyId; });

                // Unlike the host and address methods, a broken link here is logged but the method
                // returns true, so a caller that stops on false carries on with the next entry.
                if (app == null || key == null)
                {
                    string appS = app == null ? "NOT FOUND!" : app.VerboseName + "(id=" + applId + ")";
                    string keyS = key == null ? "NOT FOUND!" : key.ToString() + "(id=" + keyId + ")";
                    PROCESS_ERROR($"Broken DB link Application to PolicyKey! Application: {appS} -- PolicyKey: {keyS}.\r\n REMEDY: Purge Policy Keys in the \"Policy Keys\" window (TOOLS)!", true);
                    return true;
                }
                // On failure the key's LastError is copied into this entry's m_lastError, so the
                // reason can be read from the pivot entry after the false return.
                bool retVal = key.AddApplication(app);
                if (! retVal)
                    m_lastError = key.LastError;
                return retVal;
            }
            catch (Exception ex)
            {
                PROCESS_EXCEPTION("Internal Error in AssociateAppl2PolicyKey", ex);
                return false;
            }
        }


        /// <summary>
        /// Mirrors AssociateAppl2PolicyKey but reads the application id from the
        /// "DeployedApplication" column. The application found is again attached through
        /// key.AddApplication.
        /// </summary>
        public bool AssociateDeployedAppl2PolicyKey(List<ApplEntity> apps, List<PolicyKey> policyKeys, Realm realm)
        {
            try
            {
                int deployedApplId = m_DBlinks["DeployedApplication"];
                int keyId          = m_DBlinks["PolicyKey"];
                ApplEntity depApp  = apps.Find(delegate (ApplEntity app) { return app.IdDB == deployedApplId; });
                PolicyKey  key     = policyKeys.Find(delegate (PolicyKey key) { return key.IdDB == keyId; });

                if (depApp == null || key == null)
                {
                    string depAppS = depApp == null ? "NOT FOUND!" : depApp.VerboseName + "(id=" + deployedApplId + ")";
                    string keyS    = key == null ? "NOT FOUND!" : key.ToString() + "(id=" + keyId + ")";
                    PROCESS_ERROR($"Broken DB link Application to PolicyKey! Application: {depAppS} -- PolicyKey: {keyS}.\r\n REMEDY: Purge Policy Keys in the \"Policy Keys\" window (TOOLS)!", true);

                    // Returns true after logging, the same as the other application-to-key link.
                    return true;
                }
                bool retVal = key.AddApplication(depApp);
                if (! retVal)
                    m_lastError = key.LastError;
                return retVal;
            }
            catch (Exception ex)
            {
                PROCESS_EXCEPTION("Internal Error in AssociateDeployedAppl2PolicyKey", ex);
                return false;
            }
        }


        /// <summary>
        /// Resolves a "DeployedApplication"/"Server" pair and attaches the application to the host.
        /// A broken link is logged and answered with true; a rejection from the host returns false
        /// and copies the host's m_lastError.
        /// </summary>
        public bool AssociateDeployedApp2Host(List<ApplEntity> deplApplications, List<HostEntity> hosts)
        {
            try
            {
                int             deplAppId = m_DBlinks["DeployedApplication"];
                int             hostId = m_DBlinks["Server"];
                ApplEntity      deplApp = null;
                HostEntity      host = null;

                // This loop has the same effect as Find: it takes the first application with a
                // matching IdDB and leaves deplApp null when none matches.
                foreach (ApplEntity deployedApp in deplApplications)
                    if (deployedApp.IdDB == deplAppId)
                    {
                        deplApp = deployedApp;
                        break;
                    }

                host = hosts.Find(delegate (HostEntity h) { return h.IdDB == hostId; });

                if (deplApp == null || host == null)
                {
                    string deplAppS = deplApp == null ? "NOT FOUND!" : deplApp.VerboseName + "(id=" + deplAppId + ")";
                    string hostS    = host == null    ? "NOT FOUND!" : host.Name           + "(id=" + hostId + ")";
                    PROCESS_ERROR($"Broken DB link Application to Server! Application: {deplAppS} -- Server: {hostS}.\r\n REMEDY: SAVE INFRASTRUCTURE & DEPLOYMENT INFO!", true);

                    return true;
                }
                bool retVal = host.AddDeployedApplication(deplApp);
                if (! retVal)
                    m_lastError = host.m_lastError;
                return retVal;
            }
            catch (Exception ex)
            {
                PROCESS_EXCEPTION("Internal Error in AssociateDeployedApp2Host", ex);
                return false;
            }
        }


        /// <summary>
        /// Links an "Application" to an "ApplComposite". A broken link is logged and returns true;
        /// an exception is passed to OutputLog.PROCESS_EXCEPTION with false as its third argument.
        /// </summary>
        public bool AssociateAppl2Composite(List<ApplEntity> applications, List<CompositeApplEntity> composites)
        {
            try
            {
                int                   appId = m_DBlinks["Application"];
                int                   compId = m_DBlinks["ApplComposite"];
                ApplEntity            application = applications.Find(delegate (ApplEntity a) { return a.IdDB == appId; });
                CompositeApplEntity   composite = composites.Find(delegate (CompositeApplEntity c) { return c.IdDB == compId; });

                if (application == null || composite == null)
                {
                    string appS  = application == null ? "NOT FOUND!" : application.VerboseName + "(id=" + appId + ")";
                    string compS = composite == null    ? "NOT FOUND!" : composite.Name          + "(id=" + compId+ ")";
                    PROCESS_ERROR($"Broken DB link Application to ApplComposite! Application: {appS} -- CompositeApplEntity: {compS}.", true);
                    return true;
                }
                // The attach call is made on the application, not on the composite, and its
                // m_lastError is copied on failure.
                bool retVal = application.AttachToComposite(composite);
                if (! retVal)
                    m_lastError = application.m_lastError;
                return retVal;
            }
            catch (Exception ex)
            {
                OutputLog.PROCESS_EXCEPTION("Internal Error in AssociateAppl2Composite", ex, false);
                return false;
            }
        }


        /// <summary>
        /// Uses the "ApplicationVersion" and "Connector" columns. The role passed in is forwarded
        /// unchanged to TryConnectApplication to say how the application joins the connector.
        /// </summary>
        public bool AssociateApplVer2Connector (List<ApplEntity> applVersions, List<ConnectorEntity> connectors, ApplRole role)
        {
            try
            {
                int                   appId = m_DBlinks["ApplicationVersion"];
                int                   connId = m_DBlinks["Connector"];
                ApplEntity            application = applVersions.Find(delegate (ApplEntity a) { return a.IdDB == appId; });
                ConnectorEntity       connector = connectors.Find(delegate (ConnectorEntity c) { return c.IdDB == connId; });

                if (application == null || connector == null)
                {
                    string appS = application == null ? "NOT FOUND!" : application.VerboseName + "(id=" + appId + ")";
                    string connS = connector == null ? "NOT FOUND!" : connector.Name + "(id=" + connId + ")";
                    PROCESS_ERROR($"Broken DB link Application to ApplComposite! Application: {appS} -- CompositeApplEntity: {connS}.", true);
                    return true;
                }
                // msg is declared inline as an out variable and is copied to m_lastError only when
                // the connection is refused.
                bool retVal = connector.TryConnectApplication (application, role, out string msg);
                if (!retVal)
                    m_lastError = msg;
                return retVal;
            }
            catch (Exception ex)
            {
                OutputLog.PROCESS_EXCEPTION("Internal Error in AssociateApplVer2Connector", ex, false);
                return false;
            }
        }


        /// <summary>
        /// Uses the "DeployedApplication" and "DeployedConnector" columns, otherwise following
        /// AssociateApplVer2Connector.
        /// </summary>
        public bool AssociateDeplAppl2Connector (List<ApplEntity> deplApplications, List<ConnectorEntity> connectors, ApplRole role)
        {
            // Both variables are declared outside the try block so the catch can name whichever
            // entities were already found when the exception occurred.
            ApplEntity            application = null;
            ConnectorEntity       connector = null;

            try
            {
                int                   appId   = m_DBlinks["DeployedApplication"];
                int                   connId  = m_DBlinks["DeployedConnector"];
                         application = deplApplications.Find(delegate (ApplEntity a) { return a.IdDB == appId; });
                         connector   = connectors.Find(delegate (ConnectorEntity c) { return c.IdDB == connId; });

                if (application == null || connector == null)
                {
                    string appS = application == null ? "NOT FOUND!" : application.VerboseName + "(id=" + appId + ")";
                    string connS = connector == null ? "NOT FOUND!" : connector.Name + "(id=" + connId + ")";
                    PROCESS_ERROR($"Broken DB link Application to ApplComposite! Application: {appS} -- CompositeApplEntity: {connS}.", true);
                    return true;
                }
                bool retVal = connector.TryConnectApplication (application, role, out string msg);
                if (!retVal) 
                    m_lastError = msg;
                return retVal;
            }
            catch (Exception ex)
            {
                // If the throw came from the dictionary indexer, before either lookup ran, both
                // variables are still null and the placeholders are logged instead.
                string appS = application == null ? "<no application>" : application.VerboseName;
                string connS = connector == null ? "<no connector>" : connector.Name;
                OutputLog.PROCESS_EXCEPTION("Internal Error in AssociateDeplAppl2Connector " + appS + " -- " + connS, ex, false);
                return false;
            }
        }


        /// <summary>
        /// Gives the entry a fresh id, writes it into the row's "id" column, then copies the links
        /// into the row. Returns the new id, or -1 if SaveToDbRow reports failure.
        /// </summary>
        public long SaveNewToDbRow  (DataRow row)
        {
            // The long returned by getNextDbId is cast to int before it is stored in e_id.
            e_id = (int) getNextDbId();
            row["id"] = e_id;
            if (SaveToDbRow(row))
                return e_id;
            return -1;
        }


        /// <summary>
        /// Writes one column per dictionary key, so the DataRow must contain a column named after
        /// every key. DataRow's indexer throws ArgumentException for an unknown column name.
        /// Returns true on every path that does not throw.
        /// </summary>
        public bool   SaveToDbRow (DataRow row)
        {
            foreach (KeyValuePair<string, int> kvp in m_DBlinks)
                row[kvp.Key] = kvp.Value;
            return true;
        }


        /// <summary>
        /// Chooses the id counter from the set of keys present, and the order of the checks
        /// matters. A map holding "Server" and "Address" uses the host-to-address counter. "Server"
        /// with none of the three partner keys falls through to the checks below.
        /// </summary>
        private long getNextDbId ()
        {
            if (m_DBlinks.ContainsKey ("Server"))
            {
                if (m_DBlinks.ContainsKey("Address"))
                    return SoaBrowser.NextHost2AddressId();
                else if (m_DBlinks.ContainsKey("DeployedApplication"))
                    return SoaBrowser.NextDeployedApp2HostId();
                else if (m_DBlinks.ContainsKey("Intermediary"))
                    return SoaBrowser.NextIntermediary2HostId();
            }
            // "PolicyKey" is tested before the bare "Application" check, so {"Application",
            // "PolicyKey"} takes the application-to-key counter, not the composite counter.
            if (m_DBlinks.ContainsKey("PolicyKey"))
            {
                if (m_DBlinks.ContainsKey("Application"))
                    return SoaBrowser.NextApplication2PolicyKeyId();
                else if (m_DBlinks.ContainsKey("DeployedApplication"))
                    return SoaBrowser.NextDeployedApp2PolicyKeyId();
            }
            // Reached by {"Application", "ApplComposite"}: there is no "Server" or "PolicyKey"
            // key, so this check selects NextAppl2CompositeId.
            if (m_DBlinks.ContainsKey("Application"))
                return SoaBrowser.NextAppl2CompositeId();
            // A map such as {"DeployedApplication", "DeployedConnector"} has no "Server" or
            // "PolicyKey" key, so it reaches this check and uses the connector counter.
            if (m_DBlinks.ContainsKey("DeployedConnector"))
                return SoaBrowser.NextDeplAppl2ConnectorId();
            if (m_DBlinks.ContainsKey("Connector"))
                return SoaBrowser.NextApplVer2ConnectorId();

            // Reached when no key combination matched, for example a map holding only
            // "ApplicationVersion" without "Connector".
            throw new Exception("PivotDbTableEntry contains no proper keys: " + m_DBlinks.ToString());
        }
    }
}
