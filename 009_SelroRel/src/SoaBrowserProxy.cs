/*
 * Applies pending reconcile commands to the in-memory model held by SoaBrowser, and writes that
 * model to a SQLite database by erasing all records and rewriting every table. Command processing
 * sends each command, by its type, to a handler that creates, moves, updates or deletes endpoints,
 * services and runtime consumer links. Handlers record success in the command's Executed flag and
 * failures in its LastError or in the static last-error text. Saving checks the in-process lock
 * flag, erases the database, then writes Housekeeping, the entity tables and the pivot tables in a
 * fixed order, each through one shared UtilDB. Further static entry points take and release the
 * lock record, rewrite portfolio data, apply schema upgrades that can be re-run, and create a new
 * database from an embedded script.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows.Forms;
using System.Xml.Serialization;
using BRIVANIX;

namespace SelroRel
{
  /// <summary>
  /// Every member is static, so the lock flag and last-error text are shared by the whole process.
  /// The class is marked Windows-only because saving can raise WinForms message boxes.
  /// </summary>
  [SupportedOSPlatform("windows")]
  public class SoaBrowserProxy
  {
    public static string LastBackupPath
    {
      get => m_lastBackupPath;
    }

    /// <summary>
    /// Holds the most recent failure text, recorded by EXCEPTION or LOG_ERROR. A later success
    /// never clears it, so it may describe an earlier operation.
    /// </summary>
    public static string LastError
    {
      get => m_lastError;
    }

    /// <summary>
    /// Reports what this process last concluded about the lock; the database is not re-read. LockDB
    /// and UnlockDB set it from their result, ClearInternalDbLock resets it, and SaveEntireDB sets
    /// it once the Housekeeping rows (including the lock row) are written.
    /// </summary>
    public static bool IsDatabaseLocked
    {
      get => m_databaseLocked;
    }



    /// <summary>
    /// Runs the reconciler's pending commands one at a time, in list order. ProcessSingleCommand
    /// catches exceptions per command, so one failing command does not stop the ones after it.
    /// </summary>
    public static void ProcessCommands(RegistryReconciler aReconciler)
    {
      OutputLog.LOG("Processing Pending Commands for the Service Domain: " + aReconciler.ServiceDomainName, OutputLog.LOG_TYPE.ERROR);

      // Move commands restore consumer links by building and running their own NewUse commands
      // directly. They do not add anything to this list, so the list does not change during the
      // loop.
      foreach (var cmd in aReconciler.PendingCommands)
      {
        ProcessSingleCommand(aReconciler, cmd);
      }

      OutputLog.LOG("Processing completed for " + aReconciler.ServiceDomainName, OutputLog.LOG_TYPE.ERROR);
    }

    /// <summary>
    /// Dispatches on CommandType. An unknown type is only logged and leaves Executed as it was. Any
    /// exception from a handler is caught here and stored in the static last-error text. The
    /// command then keeps whatever Executed value the handler had set before throwing; the add
    /// handlers reset it to false first, so a failed add stays not executed.
    /// </summary>
    public static void ProcessSingleCommand(RegistryReconciler aReconciler, ReconcileCommand cmd)
    {
      try
      {
        if (cmd.CommandType == ReconcileCommand.Type.Update)
        {
          processUpdateCmd(cmd, aReconciler);
        }
        else if (cmd.CommandType == ReconcileCommand.Type.AddToDeployedService)
        {
          processAddToDeployedServiceCmd(cmd, aReconciler);
        }
        else if (cmd.CommandType == ReconcileCommand.Type.AddToService)
        {
          processAddToServiceCmd(cmd, aReconciler);
        }
        else if (cmd.CommandType == ReconcileCommand.Type.AddToNewService)
        {
          processAddToNewServiceCmd(cmd, aReconciler);
        }
        else if (cmd.CommandType == ReconcileCommand.Type.Delete)
        {
          processDeleteCmd(cmd, aReconciler);
        }
        else if (cmd.CommandType == ReconcileCommand.Type.DeleteUse)
        {
          processDeleteUseCmd(cmd, aReconciler);
        }
        else if (cmd.CommandType == ReconcileCommand.Type.NewUse)
        {
          processNewUseCmd(cmd, aReconciler);
        }
        else if (cmd.CommandType == ReconcileCommand.Type.UpdateUseURL)
        {
          processUpdateUseCmd(cmd, aReconciler);
        }
        else
        {
          // The log line identifies the endpoint through AsString4, so cmd.Endpoint must be
          // non-null even for an unsupported type.
          OutputLog.LOG("--INTERNAL ERROR! Command type: '" + cmd.CommandName + "' not supported in DB DIRECT MODE! " + 
               "Endpoint: " + cmd.Endpoint.AsString4(), OutputLog.LOG_TYPE.ERROR); 
        }
      }
      catch (Exception ex)
      {
        // The exception text goes to the static m_lastError, not to the command's own LastError,
        // so callers that inspect commands see only Executed.
        EXCEPTION(" 'ProcessCommand': " + cmd.CommandName + "'. ", ex);
      }
    }

    /// <summary>
    /// Handles an Update. The registry endpoint's changes are pushed with PropagateRegistryUpdate.
    /// After that, the parent service's name is brought in line with the endpoint's chosen name
    /// and, for SOAP endpoints, so are its target namespace and definition name.
    /// </summary>
    private static void processUpdateCmd(ReconcileCommand aCommand, RegistryReconciler aReconciler)
    {
      try
      {
        var endpoint = (EndpointRegistry)aCommand.Endpoint;

        // The differences are computed before the update is propagated and are logged afterwards
        // as the content of this update.
        var diffs = endpoint.FindDifferences(out var _);

        if (!endpoint.PropagateRegistryUpdate())
        {
          // Logs the command's current LastError text and leaves Executed untouched, so the
          // command counts as not done.
          SET_COMMAND_ERROR(aCommand.LastError, aCommand);
          return;
        }

        // Executed is set before the parent service is renamed or re-namespaced. If those later
        // steps throw, the catch below logs the error but the command still counts as executed.
        aCommand.Executed = true;

        var changedServiceProperty = "";

        OutputLog.LOG_CONTEXT("Updated " + endpoint.IntermediaryGivenName + "(" + endpoint.IntermediaryGivenId + ") ", diffs, OutputLog.LOG_TYPE.ERROR);

        // change name of the service entity
        if (!endpoint.ChosenServiceName.Equals(endpoint.Parent.Name))
        {
          // The name comparison is case-sensitive, while the namespace and definition checks below
          // ignore case. For example, "Orders" against a parent named "orders" triggers a rename,
          // but "urn:A" against "urn:a" does not trigger a namespace change.
          changedServiceProperty = endpoint.Parent.ChangeName(endpoint.ChosenServiceName);
        }

        // Only SOAP endpoints carry a target namespace and definition name that get copied onto
        // the parent service.
        if (endpoint.IsSoap) // check if namespace was changed for this endpoint
        {
          if (!endpoint.Parent.TargetNamespace.Equals(endpoint.TargetNamespace, StringComparison.OrdinalIgnoreCase))
          {
            changedServiceProperty += endpoint.Parent.ChangeProperty(endpoint, endpoint.TargetNamespace, "TargetNamespace");
          }

          if (!endpoint.Parent.DefinitionName.Equals(endpoint.DefinitionName, StringComparison.OrdinalIgnoreCase))
          {
            changedServiceProperty += endpoint.Parent.ChangeProperty(endpoint, endpoint.DefinitionName, "DefinitionName");
          }
        }
      }
      catch (Exception ex)
      {
        EXCEPTION("processUpdateCmd: ", ex);
      }
    }

    /// <summary>
    /// Attaches the registry endpoint to the existing deployed service in ArgService. Executed is
    /// cleared first, so an exception in AddEndpointFromRegistry leaves it false.
    /// </summary>
    private static void processAddToDeployedServiceCmd(ReconcileCommand cmd, RegistryReconciler aReconciler)
    {
      cmd.Executed = false;

      // add new endpoint
      SoaBrowser.AddEndpointFromRegistry((EndpointRegistry)cmd.Endpoint, cmd.ArgService);

      cmd.Executed = true;
    }

    /// <summary>
    /// Adds the endpoint under a new version of the existing outline service ArgService. For a
    /// move, the old attached DB endpoint is deleted first. The endpoint is then placed under the
    /// new deployed service, and each former consumer link is recreated with its original source
    /// policy.
    /// </summary>
    private static void processAddToServiceCmd(ReconcileCommand cmd, RegistryReconciler aReconciler)
    {
      cmd.Executed = false;

      var consumerAndPolicyList = new List<Tuple<SourcePolicy, ApplEntity>>();

      if (cmd.IsMove)
      {
        // backup the endpoint links first
        foreach (var l in cmd.Endpoint.ConsumedBy)
        {
          // Each consumer is stored with its source policy before DeleteAttachedEndpointDB runs,
          // because the restore step after the re-attach needs them once the old attached endpoint
          // is gone.
          consumerAndPolicyList.Add(new Tuple<SourcePolicy, ApplEntity>(l.RelationSourcePolicy, l.Consumer));
        }

        ((EndpointRegistry)cmd.Endpoint).DeleteAttachedEndpointDB();
      }

      var svc = cmd.ArgService;

      processAddToServiceTRANS(cmd, svc);

      if (cmd.IsMove)
      {
        foreach (var cp in consumerAndPolicyList)
        {
          // Restores run only after processAddToServiceTRANS has attached the endpoint, so each
          // NewUse command resolves the endpoint's new attached DB endpoint.
          restoreConsumersAfterMove(cmd.Endpoint, cp.Item2, cp.Item1);
        }
      }

      cmd.Executed = true;
    }

    /// <summary>
    /// Recreates one consumer link by building a NewUse command with the original source policy.
    /// The command runs at once through ProcessSingleCommand with the reconciler of the endpoint's
    /// service domain, so it follows the same path, logging and exception handling as any other
    /// NewUse.
    /// </summary>
    private static void restoreConsumersAfterMove(EndpointEntity endpoint, ApplEntity consumerToRestore, SourcePolicy source)
    {
      var restoreCmd = new ReconcileCommand(ReconcileCommand.Type.NewUse, endpoint, source);
      restoreCmd.ArgApplication =consumerToRestore;

      ProcessSingleCommand(endpoint.ServiceDomain.Reconciler, restoreCmd);
    }

    /// <summary>
    /// Shared by AddToService and AddToNewService. ArgApplication's origin's origin must be the
    /// outline service's parent application, otherwise it throws, and ProcessSingleCommand catches
    /// the exception. It adds a service version for the version application (OriginAppl) and picks
    /// the deployed service belonging to ArgApplication by reference. If none matches, Find returns
    /// null and the next call throws.
    /// </summary>
    private static void processAddToServiceTRANS(ReconcileCommand cmd, ServiceEntity outlineService)
    {
      if (cmd.ArgApplication.Origin.Origin != outlineService.Parent)
        throw new Exception("INTERNAL ERROR in processAddToServiceTRANS");

      var appl = cmd.ArgApplication.OriginAppl;

      var verService = SoaBrowser.AddServiceVersion(outlineService, appl, cmd.ArgServiceVersion);
      var deployService = verService.DeployedServices.Find(s => s.DeployedApplication == cmd.ArgApplication);
      // The deployed service takes its data from the endpoint before the endpoint is attached to
      // it.
      deployService.UpdateFromEndpoint(cmd.Endpoint);

      SoaBrowser.AddEndpointFromRegistry((EndpointRegistry)cmd.Endpoint, deployService);
    }

    /// <summary>
    /// Same flow as processAddToServiceCmd, except that a fresh outline service named
    /// ArgServiceName is first created under the application of ArgApplication. The new version and
    /// deployed service then hang off that new service.
    /// </summary>
    private static void processAddToNewServiceCmd(ReconcileCommand cmd, RegistryReconciler aReconciler)
    {
      cmd.Executed = false;

      var consumerAndPolicyList = new List<Tuple<SourcePolicy, ApplEntity>>();

      if (cmd.IsMove)
      {
        // backup the endpoint links first
        foreach (var l in cmd.Endpoint.ConsumedBy)
        {
          consumerAndPolicyList.Add(new Tuple<SourcePolicy, ApplEntity>(l.RelationSourcePolicy, l.Consumer));
        }

        ((EndpointRegistry)cmd.Endpoint).DeleteAttachedEndpointDB();
      }

      // add new service
      var svc = SoaBrowser.AddService(cmd.ArgApplication.Application, cmd.ArgServiceName);

      processAddToServiceTRANS(cmd, svc);


      if (cmd.IsMove)
      {
        foreach (var cp in consumerAndPolicyList)
        {
          restoreConsumersAfterMove(cmd.Endpoint, cp.Item2, cp.Item1);
        }
      }

      cmd.Executed = true;
    }

    /// <summary>
    /// Requires a DB endpoint. A registry endpoint fails the cast, and the exception is caught in
    /// ProcessSingleCommand with Executed left false.
    /// </summary>
    private static void processDeleteCmd(ReconcileCommand cmd, RegistryReconciler aReconciler)
    {
      ((EndpointDB)cmd.Endpoint).Delete();

      cmd.Executed = true;
    }

    /// <summary>
    /// Removes one consumer link. The DB endpoint is used directly, or taken from the registry
    /// endpoint's attached one. After the link is deleted, the endpoint's policy restrictions are
    /// re-evaluated through its Tag, which must be an EndpointPolicy.
    /// </summary>
    private static void processDeleteUseCmd(ReconcileCommand command, RegistryReconciler aReconciler)
    {
      var endpoint = command.Endpoint is EndpointDB ? (EndpointDB)command.Endpoint : ((EndpointRegistry)command.Endpoint).AttachedEndpointDB;

      // The link is matched by reference. If it is not in the endpoint's ConsumedBy list, a
      // critical notification is raised, but the deletion below still runs on ArgLink.
      var foundLink = endpoint.ConsumedBy.Find(l => l == command.ArgLink);

      if (foundLink == null)
        OutputLog.LOG_NOTIFY("Internal error while deleting the consuming relationship " + command.ArgApplication.VerboseName + " --> " + endpoint.VerboseName ,OutputLog.LOG_TYPE.CRITICAL);
          
      command.ArgLink.Delete();

      ((EndpointPolicy)endpoint.Tag).ProcessRestrictions(null);

      command.Executed = true;

    }

    /// <summary>
    /// Creates a runtime consumer link. A command marked DoNotExecute is only logged and flagged
    /// executed, so it counts as handled although nothing is created. Otherwise the DB endpoint is
    /// resolved and SoaBrowser.AddRuntimeUse is called with the command's source and
    /// SourceLog.None.
    /// </summary>
    private static void processNewUseCmd(ReconcileCommand cmd, RegistryReconciler aReconciler)
    {
      if(cmd.DoNotExecute)
      {
        OutputLog.LOG("++IGNORED surplus Runtime Use - consumer: " + cmd.ArgApplication.Name + " endpoint: " +  cmd.Endpoint.VerboseName , OutputLog.LOG_TYPE.WARNING);

        cmd.Executed = true;

        return;
      }

      cmd.Executed = false;

      EndpointRegistry endpointReg = null;
      EndpointDB endpointDB = null;

      // This is an exact type test, so a subclass of EndpointRegistry goes to the else branch.
      // There, the as cast yields the endpoint only if it is an EndpointDB, and null otherwise.
      if (cmd.Endpoint.GetType() == typeof(EndpointRegistry))
      {
        endpointReg = (EndpointRegistry)cmd.Endpoint;
        endpointDB = endpointReg.AttachedEndpointDB;
      }
      else
      {
        endpointDB = cmd.Endpoint as EndpointDB;
      }


      // A null result means no link was created. Executed then stays false and nothing is logged.
      var newRuntmeLink = SoaBrowser.AddRuntimeUse(cmd.ArgApplication, endpointDB, cmd.CommandSource, SourceLog.None);

      if (newRuntmeLink != null)
      {
        cmd.Executed = true;

        // A blank InfoURL on the command keeps whatever value the new link already has.
        if (!string.IsNullOrWhiteSpace(cmd.InfoURL))
        {
          newRuntmeLink.InfoURL = cmd.InfoURL;
        }

        // enforced policies
        if (endpointReg != null)
          ((EndpointPolicy)endpointReg.Tag).ProcessRestrictions(null);

        OutputLog.LOG("++Runtime Use - consumer: " + cmd.ArgApplication.Name +" endpoint: " + cmd.Endpoint.VerboseName, OutputLog.LOG_TYPE.INFO);
      }

    }

    /// <summary>
    /// Updates InfoURL on the first link whose consumer is ArgApplication, copying the value even
    /// when it is empty. If no such link exists, the method returns with Executed false and
    /// LastError empty, because LastError was cleared at the start.
    /// </summary>
    private static void processUpdateUseCmd(ReconcileCommand cmd, RegistryReconciler aReconciler)
    {
      cmd.Executed = false;

      CLEAR_COMMAND_ERROR(cmd);

      var deployedApp = cmd.ArgApplication;

      var link = cmd.Endpoint.ConsumedBy.Find(l => l.Consumer == deployedApp);

      if (link == null)
        return;

      link.InfoURL = cmd.InfoURL;

      cmd.Executed = true;
    }

    // only preview
    public static bool ProcessCommandForPreview(ReconcileCommand cmd, ApplEntity argAppReplica, ServiceEntity argSvcReplica, out EndpointDB endpointDB)
    {
      // Builds on replica objects, rather than through SoaBrowser, the structure an add command
      // would create, and returns a DB endpoint spawned from the replica deployed service for
      // display. It returns false with endpointDB null for command types it does not preview.
      endpointDB = null;

      switch (cmd.CommandType)
      {
        // Adds a new Outline service to the replica's application and a Realization version
        // carrying ArgServiceVersion, registered with the version application OriginAppl. It then
        // adds one Deployment service per application originated from OriginAppl, each attached to
        // its version and to its deployed application.
        case ReconcileCommand.Type.AddToNewService:
          {
            ApplEntity appl = argAppReplica.Application;
            var svc = new ServiceEntity(Realm.Outline, cmd.ArgServiceName);
            appl.AddService(svc);

            var applOrigin = argAppReplica.OriginAppl;
            var ver = new ServiceEntity(Realm.Realization);
            ver.Version = cmd.ArgServiceVersion;
            svc.AddServiceVersion(ver);

            applOrigin.AddService(ver);

            foreach (var o in applOrigin.Originated)
            {
              ServiceDomainEntity srvcDomain = o.ServiceDomain;

              var dup = new ServiceEntity(Realm.Deployment);
              ver.AddDeployedService(dup);

              o.AddService(dup);
            }

            // The match is by reference, so argAppReplica must be one of OriginAppl's originated
            // applications; otherwise deployedSvc is null and the next call throws.
            var deployedSvc = ver.DeployedServices.Find(s => s.DeployedApplication == argAppReplica);

            deployedSvc.UpdateFromEndpoint(cmd.Endpoint);

            endpointDB = ((EndpointRegistry)cmd.Endpoint).SpawnEndpointDBFromReplica(deployedSvc);

            break;
          }

        // Same as the AddToNewService case, except that the new version is attached to the given
        // replica service argSvcReplica instead of a newly made outline service.
        case ReconcileCommand.Type.AddToService:
          {
            ApplEntity applOrigin = argAppReplica.OriginAppl;

            var ver = new ServiceEntity(Realm.Realization);
            ver.Version = cmd.ArgServiceVersion;
            applOrigin.AddService(ver);

            argSvcReplica.AddServiceVersion(ver);

            foreach (var o in applOrigin.Originated)
            {
              ServiceDomainEntity srvcDomain = o.ServiceDomain;

              var dup = new ServiceEntity(Realm.Deployment);
              ver.AddDeployedService(dup);

              o.AddService(dup);
            }


            var deployedSvc = ver.DeployedServices.Find(s => s.DeployedApplication == argAppReplica);

            deployedSvc.UpdateFromEndpoint(cmd.Endpoint);

            endpointDB = ((EndpointRegistry)cmd.Endpoint).SpawnEndpointDBFromReplica(deployedSvc);

            break;
          }

        // No new structure is needed: the given replica deployed service takes the endpoint's data
        // and the DB endpoint is spawned from it.
        case ReconcileCommand.Type.AddToDeployedService:
          {
            argSvcReplica.UpdateFromEndpoint(cmd.Endpoint);

            endpointDB = ((EndpointRegistry)cmd.Endpoint).SpawnEndpointDBFromReplica(argSvcReplica);
            break;
          }

        default:
          return false;
      }

      return true;
    }

    // ************************************  SQL shared code

    public static bool LockDB(out string reason, bool force = false)
    {
      // The in-process flag follows the write result: true on success and false on any failure. A
      // refused lock because another lock is already present therefore also clears the flag.
      var ret = writeLockToDB(true, force, out reason);

      if (ret)
      {
        m_databaseLocked = true;
        return ret;
      }

      m_databaseLocked = false;
      return ret;
    }

    public static bool UnlockDB(out string reason, bool force = false)
    {
      // A failed unlock sets the flag to true, so after any unlock error the process keeps
      // treating the database as locked.
      var ret = writeLockToDB(false, force, out reason);

      if (ret)
      {
        m_databaseLocked = false;
        return ret;
      }

      m_databaseLocked = true;

      return ret;
    }

    /// <summary>
    /// Resets only the in-process flag; the lock record in the database is not touched.
    /// </summary>
    public static void ClearInternalDbLock()
    {
      m_databaseLocked = false;
    }

    /// <summary>
    /// Rewrites the single Lock row in Housekeeping. The model must be loaded. Zero rows returns an
    /// advice message, and more than one row throws. The stored lock XML is parsed, and unless
    /// force is set, unreadable XML or a lock already in the requested state aborts the call. On
    /// success, reason holds the status read before the write. Every failure becomes reason plus
    /// false, and the finally block always disposes dbUtil.
    /// </summary>
    private static bool writeLockToDB(bool toLock, bool force, out string reason)
    {
      if (!SoaBrowser.IsLoaded())
      {
        reason = "Load the database first!";
        return false;
      }

      var retVal = false;
      var lockStatus = "";

      var isLocked = false;

      var dbUtil = new UtilDB(SoaBrowser.ConnectionString);
      try
      {
        var query = @"SELECT * FROM Housekeeping WHERE name = 'Lock'";

        // Loading with key column "id" lets the later Save write the modified row back.
        if (!dbUtil.Load(query, "id"))
          throw new Exception("SQL ERROR IN: " + query + " -->" + dbUtil.LastError);

        // 'id', 'name', 'xml' , 'description'
        if (dbUtil.DataSet.Tables[0].Rows.Count == 0)
        {
          // The advice text depends on whether the first element of Housekeeping.VersionDB exceeds
          // 3.
          var s = Housekeeping.VersionDB[0] > 3 ? "You need to recover the database manually! Contact the SoaScape support!" : "Save the database (without locking) and restart Reconciler!";
          reason = "\r\nDatabase is missing the lock record! " + s;
          // This is an early return from inside try; the finally block still disposes the
          // connection.
          return false;
        }
        else if (dbUtil.DataSet.Tables[0].Rows.Count != 1)
          throw new Exception("DB lock record count != 1! (" + dbUtil.DataSet.Tables[0].Rows.Count + ")");

        DataRow row = dbUtil.DataSet.Tables[0].Rows[0];

        var lockXmlRead = Housekeeping.IsDatabaseLocked((string)row["xml"], out isLocked, out lockStatus);

        // force skips both checks. For example, toLock true with isLocked true and force true
        // still rewrites the lock XML and returns true.
        if (!lockXmlRead && !force)
          throw new Exception(lockStatus);

        if (toLock == isLocked && !force)
          throw new Exception(toLock ? "Database is already locked / " + lockStatus : "Database is not locked / " + lockStatus);

        var newDoc = Housekeeping.GetLockXml(toLock);
        row["xml"] = newDoc;

        if (!dbUtil.Save())
          throw new Exception("ERROR on writing database lock: " + dbUtil.LastError);

        reason = lockStatus;

        retVal = true;
      }
      catch (Exception ex)
      {
        // Only the exception message reaches the caller. The SQL text and dbUtil.LastError survive
        // only where they were built into that message above.
        reason = ex.Message;
      }
      finally
      {
        dbUtil.Dispose();
      }

      return retVal;
    }

    /// <summary>
    /// Anonymizes the in-memory model, either the infrastructure part or all of it, inside a trace
    /// opened with the "Anonymized-" prefix. It then writes the whole model through SaveEntireDB,
    /// which may still ask the user to confirm if the lock flag is not set.
    /// </summary>
    public static bool SaveAnonymizedDB(UtilDB dbUtil, bool infraOnly)
    {
      OutputLog.OPEN_TRACE("Anonymized-");

      if (infraOnly)
        SoaBrowser.AnonymizeInfra();
      else
        SoaBrowser.Anonymize();

      OutputLog.CLOSE_TRACE();

      // A failed save is reported to the user, and only false is returned to the caller.
      if (!SaveEntireDB(dbUtil, out string errMsg))
      {
        OutputLog.LOG_NOTIFY("Save of the anonymized database has failed: " + errMsg, OutputLog.LOG_TYPE.ERROR);

        return false;
      }

      return true;
    }

    /// <summary>
    /// Replaces the database contents with the model. All records are erased, then the tables are
    /// written one at a time. The order puts referenced tables before the tables that reference
    /// them, as in the schemas of upgradeDatabaseArch: for example BusinessUnit before
    /// ApplComposite, and Connector, ServiceDomain and Intermediary before DeployedConnector. Keep
    /// that order when adding tables. Pivot tables come last because they store ids of rows written
    /// earlier.
    /// </summary>
    public static bool SaveEntireDB(UtilDB dbUtil, out string errMsg, bool ignoreLock = false)
    {
      if (!IsDatabaseLocked && !ignoreLock)
      {
        // This is a modal question. Answering No returns before anything is erased; ignoreLock
        // skips the question entirely.
        DialogResult rr = MessageBox.Show("Database is not Locked! Attempt saving anyhow?", "SoaScape Reconciler", MessageBoxButtons.YesNo, MessageBoxIcon.Error);

        if (rr == DialogResult.No)
        {
          errMsg = "Save cancelled by the user";
          return false;
        }
      }

      OutputLog.LOG_TIME("Save Database started: " + SoaBrowser.DatabaseName, OutputLog.LOG_TYPE.ERROR);

      // delete all data from DB before the save
      if (!SoaBrowser.EraseAllRecords(dbUtil))
      {
        // If the erase fails, its own error text is returned and no table is rewritten.
        errMsg = dbUtil.LastError;
        return false;
      }

      OutputLog.LOG_TIME("Step 2 Completed: Database erased.", OutputLog.LOG_TYPE.ERROR);

      // save all Entity tables
      errMsg = "Save failed! Exit Reconciler and revert the database to backup!";

      if (!saveAllElements(dbUtil, "Housekeeping", copyHousekeepingRecord) )
        return false;

      // The Housekeeping table just written includes a fresh lock row, so the process now treats
      // the database as locked.
      m_databaseLocked = true;

      // Infrastructure section
      if (!saveAllElements(dbUtil, "Organization", copyAllOrganizationsToRecords))
        return false;

      // The RuntimeRegistry table is written only when a current registry entity exists; otherwise
      // it stays empty after the erase.
      if (SoaBrowser.CurrentRegistryEntity != null)
      {
        if (!saveAllElements(dbUtil, "RuntimeRegistry", copyAllRegistries2Records))
          return false;
      }

      if (!saveAllElements(dbUtil, "ServiceDomain", copyAllSrvDomainsToRecords))
        return false;

      // srvDomain dependency

      if (!saveAllElements(dbUtil, "Intermediary", copyAllIntermediariesToRecords))
        return false;

      if (!saveAllElements(dbUtil, "InfrastructureDomain", copyAllHostingEnvsToRecords))
        return false;

      if (!saveAllElements(dbUtil, "Server", copyAllHostsToRecords))
        return false;

      if (!saveAllElements(dbUtil, "Address", copyAllAddressesToRecords))
        return false;

      if (!saveAllElements(dbUtil, "PolicyKey", copyAllPolicyKeysToRecords))
        return false;

      // Logical section
      if (!saveAllElements(dbUtil, "BusinessUnit", copyAllBusinessUnitsToRecords))
        return false;

      if (!saveAllElements(dbUtil, "Administrator", copyAllAdministratorsToRecords))
        return false;

      if (!saveAllElements(dbUtil, "Application", copyAllApplicationsToRecords))
        return false;

      if (!saveAllElements(dbUtil, "Service", copyAllServicesToRecords))
        return false;

      if (!saveAllElements(dbUtil, "Connector", copyAllConnectorsToRecords))
        return false;

      if (!saveAllElements(dbUtil, "ApplicationVersion", copyAllApplVersionsToRecords))
        return false;

      if (!saveAllElements(dbUtil, "ServiceVersion", copyAllServiceVersionsToRecords))
        return false;

      if (!saveAllElements(dbUtil, "DeployedApplication", copyAllDeployedAppsToRecords))
        return false;

      if (!saveAllElements(dbUtil, "DeployedService", copyAllDeployedServicesToRecords))
        return false;

      if (!saveAllElements(dbUtil, "Endpoint", copyAllEndpointsToRecords))
        return false;

      if (!saveAllElements(dbUtil, "DeployedConnector", copyAllDeployedConnectorsToRecords))
        return false;

      // link records for DT and RT
      if (!saveAllElements(dbUtil, "DesignTimeServiceUse", copyAllDesignTimeLinksToRecords))
        return false;

      if (!saveAllElements(dbUtil, "RuntimeServiceUse", copyAllRuntimeLinksToRecords))
        return false;

      if (!saveAllElements(dbUtil, "ApplComposite", copyAllCompositesToRecords))
        return false;


      OutputLog.LOG_TIME("Step 3 Completed: All Entity tables written.", OutputLog.LOG_TYPE.ERROR);

      // save all Pivot Tables
      if (!savePivotTables(dbUtil))
        return false;

      OutputLog.LOG_TIME("Step 4 Completed: All Pivot tables written.", OutputLog.LOG_TYPE.ERROR);

      // errMsg is cleared only after every entity and pivot table has been written.
      errMsg = "";

      return true;
    }

    /// <summary>
    /// Uses the static list PivotDbTableEntry.AllPivotEntries as a buffer. For each pivot table,
    /// the list is cleared, filled with column-name-to-id maps, and written through
    /// copyAllPivotEntriesToRecords. It is cleared again at the end. A failure returns at once and
    /// leaves the list holding that table's entries.
    /// </summary>
    private static bool savePivotTables(UtilDB dbUtil)
    {
      PivotDbTableEntry.AllPivotEntries.Clear();

      foreach (HostEntity h in SoaBrowser.AllHosts)
      {
        foreach (AddressEntity a in h.Addresses)
        {
          // A host whose address belongs to another service domain triggers a modal error, but the
          // pairing row is still written and saving continues.
          if (a.ServiceDomain != h.ServiceDomain)
            MessageBox.Show("Database is corrupted! Host " + h.Name + " belongs to " + h.ServiceDomain.Name + " while its address + " + a.Address + " belongs to " + a.ServiceDomain?.ToString(), "Fatal internal error", MessageBoxButtons.OK, MessageBoxIcon.Error);

          // The dictionary keys are column names of the pivot table and the values are IdDB
          // values, e.g. Server 4 and Address 9 become one ServerAddress row.
          var pe = new PivotDbTableEntry(new Dictionary<string, int> { { "Server", h.IdDB }, { "Address", a.IdDB } });
          PivotDbTableEntry.AllPivotEntries.Add(pe);
        }
      }

      if (!saveAllElements(dbUtil, "ServerAddress", copyAllPivotEntriesToRecords))
        return false;

      //==========

      PivotDbTableEntry.AllPivotEntries.Clear();

      foreach (ApplEntity a in SoaBrowser.AllDeployedApplications)
      {
        // A deployed application without a host contributes no row to DeployedApplicationServer.
        if (a.Host != null)
        {
          var pe = new PivotDbTableEntry(new Dictionary<string, int> { { "DeployedApplication", a.IdDB }, { "Server", a.Host.IdDB } });
          PivotDbTableEntry.AllPivotEntries.Add(pe);
        }
      }

      if (!saveAllElements(dbUtil, "DeployedApplicationServer", copyAllPivotEntriesToRecords))
        return false;

      //=================

      PivotDbTableEntry.AllPivotEntries.Clear();

      foreach (IntermediaryEntity s in SoaBrowser.AllIntermediaries)
      {
        if (s.Host != null)
        {
          var pe = new PivotDbTableEntry(new Dictionary<string, int> { { "Intermediary", s.IdDB }, { "Server", s.Host.IdDB } });
          PivotDbTableEntry.AllPivotEntries.Add(pe);
        }
      }

      if (!saveAllElements(dbUtil, "IntermediaryServer", copyAllPivotEntriesToRecords))
        return false;


      //============

      PivotDbTableEntry.AllPivotEntries.Clear();

      foreach (CompositeApplEntity c in SoaBrowser.AllComposites)
      {
        foreach (ApplEntity a in c.Applications)
        {
          var pe = new PivotDbTableEntry(new Dictionary<string, int> { { "Application", a.IdDB }, { "ApplCOmposite", c.IdDB } });
          PivotDbTableEntry.AllPivotEntries.Add(pe);
        }
      }

      if (!saveAllElements(dbUtil, "ApplicationApplComposite", copyAllPivotEntriesToRecords))
        return false;

      //====================

      PivotDbTableEntry.AllPivotEntries.Clear();

      foreach (ConnectorEntity c in SoaBrowser.AllConnectors)
      {
        foreach (var t in c.GetAllConnectedApps())
        {
          // Each connected application comes as a pair: Item1 is the application version and Item2
          // its role, which is stored as an integer in applRole.
          var pe = new PivotDbTableEntry(new Dictionary<string, int> { { "applRole", (int)t.Item2 }, { "ApplicationVersion", t.Item1.IdDB }, { "Connector", c.IdDB } });
          PivotDbTableEntry.AllPivotEntries.Add(pe);
        }
      }

      if (!saveAllElements(dbUtil, "ApplicationVersionConnector", copyAllPivotEntriesToRecords))
        return false;


      //==================

      PivotDbTableEntry.AllPivotEntries.Clear();

      foreach (ConnectorEntity c in SoaBrowser.AllDeployedConnectors)
      {
        foreach (var t in c.GetAllConnectedApps())
        {
          var pe = new PivotDbTableEntry(new Dictionary<string, int> { { "applRole", (int)t.Item2 }, { "DeployedApplication", t.Item1.IdDB }, { "DeployedConnector", c.IdDB } });
          PivotDbTableEntry.AllPivotEntries.Add(pe);
        }
      }

      if (!saveAllElements(dbUtil, "DeployedApplicationConnector", copyAllPivotEntriesToRecords))
        return false;

      //============ policy key

      PivotDbTableEntry.AllPivotEntries.Clear();

      foreach (PolicyKey key in SoaBrowser.AllPolicyKeys)
      {
        // Only Realization keys are paired with Application rows here; Deployment keys go to
        // DeployedApplicationPolicyKey below, and keys of any other realm get no pivot row.
        if (key.EntityRealm == Realm.Realization)
        {
          foreach (ApplEntity a in key.Applications)
          {
            var pe = new PivotDbTableEntry(new Dictionary<string, int> { { "Application", a.IdDB }, { "PolicyKey", key.IdDB } });

            PivotDbTableEntry.AllPivotEntries.Add(pe);
          }
        }
      }

      if (!saveAllElements(dbUtil, "ApplicationPolicyKey", copyAllPivotEntriesToRecords))
        return false;

      //==========
      PivotDbTableEntry.AllPivotEntries.Clear();

      foreach (PolicyKey key in SoaBrowser.AllPolicyKeys)
      {
        if (key.EntityRealm == Realm.Deployment)
        {
          foreach (ApplEntity a in key.Applications)
          {
            var pe = new PivotDbTableEntry(new Dictionary<string, int> { { "DeployedApplication", a.IdDB }, { "PolicyKey", key.IdDB } });

            PivotDbTableEntry.AllPivotEntries.Add(pe);
          }
        }
      }

      if (!saveAllElements(dbUtil, "DeployedApplicationPolicyKey", copyAllPivotEntriesToRecords))
        return false;

      PivotDbTableEntry.AllPivotEntries.Clear();

      return true;
    }

    /// <summary>
    /// Loads an empty result set to get the table's columns and key, and lets the delegate append
    /// new rows. saveRecordSet then writes them. For example, "Server" becomes SELECT * FROM Server
    /// WHERE 1=0. The table name is concatenated into the SQL, so callers pass fixed names only.
    /// Exceptions from the delegate or from the save are notified and turned into false.
    /// </summary>
    private static bool saveAllElements(UtilDB dbUtil, string tableName, Func<UtilDB, bool> CopyAllToRecords)
    {
      var query = @"SELECT * FROM " + tableName + " WHERE 1=0";

      if (!dbUtil.Load(query, "id"))
      {
        OutputLog.LOG_NOTIFY("--ERROR on DB query (" + query + "): " + dbUtil.LastError, OutputLog.LOG_TYPE.ERROR);
        return false;
      }

      try
      {
        // Most copy delegates always return true and rely on the catch below; only
        // copyAllPivotEntriesToRecords catches its own exceptions and returns false.
        if (!CopyAllToRecords(dbUtil))
        {
          OutputLog.LOG_NOTIFY("--ERROR in CopyAllToRecords(" + tableName + "): " + dbUtil.LastError, OutputLog.LOG_TYPE.ERROR);
          return false;
        }

        if (!saveRecordSet(dbUtil, tableName))
        {
          OutputLog.LOG_NOTIFY("--ERROR in saveRecordSet(" + tableName + "): " + dbUtil.LastError, OutputLog.LOG_TYPE.ERROR);
          return false;
        }
      }
      catch (Exception ex)
      {
        OutputLog.PROCESS_EXCEPTION_NOTIFY("Saving table " + tableName + " failed. Exit the program and revert to a backup", ex);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Writes every row added to the loaded table; success is logged with a timestamp under the
    /// table name.
    /// </summary>
    private static bool saveRecordSet(UtilDB dbUtil, string tableName)
    {
      if (dbUtil.Save())
      {
        OutputLog.LOG_TIME("Updated table: " + tableName, OutputLog.LOG_TYPE.ERROR);
        return true;
      }

      OutputLog.LOG("--ERROR  in saving database  >>    DB error: " + dbUtil.LastError, OutputLog.LOG_TYPE.ERROR);
      return false;
    }

    /// <summary>
    /// Each new row is added to the table before the entry fills it, the same order every copier
    /// here uses.
    /// </summary>
    private static bool copyAllPivotEntriesToRecords(UtilDB dbUtil)
    {
      try
      {
        DataRow newRow;

        foreach (PivotDbTableEntry pp in PivotDbTableEntry.AllPivotEntries)
        {
          newRow = dbUtil.DataSet.Tables[0].NewRow();
          dbUtil.DataSet.Tables[0].Rows.Add(newRow);
          pp.SaveNewToDbRow(newRow);
        }

        OutputLog.LOG_TIME("Pivot elements written.", OutputLog.LOG_TYPE.ERROR);

        return true;
      }
      catch (Exception ex)
      {
        EXCEPTION("copyAllPivotEntriesToRecords: ", ex);
        return false;
      }
    }

    /// <summary>
    /// Writes two rows into Housekeeping: the housekeeping record first, then the lock record. The
    /// lock record receives the schema string produced by the first write.
    /// </summary>
    private static bool copyHousekeepingRecord(UtilDB dbUtil)
    {
      // first save Housekeeping element
      DataRow newRow = dbUtil.DataSet.Tables[0].NewRow();
      dbUtil.DataSet.Tables[0].Rows.Add(newRow);
      Housekeeping.SaveHousekeepingRecordToDbRow(newRow, out string schema);

      // next save the lock element

      DataRow newRow2 = dbUtil.DataSet.Tables[0].NewRow();
      dbUtil.DataSet.Tables[0].Rows.Add(newRow2);
      Housekeeping.SaveLockRecordToDbRow(newRow2, schema);

      OutputLog.LOG_TIME("Housekeeping element written.", OutputLog.LOG_TYPE.ERROR);

      return true;
    }

    /// <summary>
    /// Writes exactly one row. SaveEntireDB calls this only when CurrentRegistryEntity is non-null.
    /// </summary>
    private static bool copyAllRegistries2Records(UtilDB dbUtil)
    {
      DataRow newRow;
      newRow = dbUtil.DataSet.Tables[0].NewRow();
      dbUtil.DataSet.Tables[0].Rows.Add(newRow);

      SoaBrowser.CurrentRegistryEntity.SaveNewToDbRow(newRow);

      OutputLog.LOG_TIME("Runtime Registry element saved.", OutputLog.LOG_TYPE.ERROR);

      return true;
    }

    private static bool copyAllSrvDomainsToRecords(UtilDB dbUtil)
    {
      var all = SoaBrowser.AllServiceDomains;

      foreach (var srvDomain in all)
      {
        DataRow newRow = dbUtil.DataSet.Tables[0].NewRow();
        dbUtil.DataSet.Tables[0].Rows.Add(newRow);

        srvDomain.SaveNewToDbRow(newRow);
      }
      OutputLog.LOG_TIME("All 'Service Domain' elements written.", OutputLog.LOG_TYPE.ERROR);

      return true;
    }

    private static bool copyAllAddressesToRecords(UtilDB dbUtil)
    {
      var all = SoaBrowser.AllAddresses;

      foreach (var address in all)
      {
        DataRow newRow = dbUtil.DataSet.Tables[0].NewRow();
        dbUtil.DataSet.Tables[0].Rows.Add(newRow);

        address.SaveNewToDbRow(newRow);
      }
      OutputLog.LOG_TIME("All Address elements written.", OutputLog.LOG_TYPE.ERROR);

      return true;
    }

    private static bool copyAllPolicyKeysToRecords(UtilDB dbUtil)
    {
      var all = SoaBrowser.AllPolicyKeys;

      foreach (var key in all)
      {
        DataRow newRow = dbUtil.DataSet.Tables[0].NewRow();
        dbUtil.DataSet.Tables[0].Rows.Add(newRow);

        key.SaveNewToDbRow(newRow);
      }
      OutputLog.LOG_TIME("All PolicyKey elements written.", OutputLog.LOG_TYPE.ERROR);

      return true;
    }

    /// <summary>
    /// The home organization is always written as the first row, and the others follow in sorted
    /// order. ToList copies the collection, so the removal and the sort do not touch SoaBrowser's
    /// own collection. With no home organization, Find returns null and the write throws, which
    /// saveAllElements reports as a failed table.
    /// </summary>
    private static bool copyAllOrganizationsToRecords(UtilDB dbUtil)
    {
      var all = SoaBrowser.AllOrganizations.ToList();

      OrgEntity toCopy = all.Find(o => o.IsHomeOrganization);

      all.Remove(toCopy);

      all.Sort();

      DataRow newRow = dbUtil.DataSet.Tables[0].NewRow();

      dbUtil.DataSet.Tables[0].Rows.Add(newRow);

      toCopy.SaveNewToDbRow(newRow);

      foreach (var org in all)
      {
        newRow = dbUtil.DataSet.Tables[0].NewRow();
        dbUtil.DataSet.Tables[0].Rows.Add(newRow);

        org.SaveNewToDbRow(newRow);
      }
      OutputLog.LOG_TIME("All Organization elements written.", OutputLog.LOG_TYPE.ERROR);

      return true;
    }

    private static bool copyAllBusinessUnitsToRecords(UtilDB dbUtil)
    {
      // Internal and external business units are sorted separately, and the external list is
      // appended afterwards, so every internal unit precedes every external one.
      var all = SoaBrowser.AllInternalBusinessUnits.ToList();

      all.Sort();

      DataRow newRow;

      var all2 = SoaBrowser.AllExternalBusinessUnits.ToList();

      all2.Sort();

      all.AddRange(all2);

      foreach (var bu in all)
      {
        newRow = dbUtil.DataSet.Tables[0].NewRow();
        dbUtil.DataSet.Tables[0].Rows.Add(newRow);

        bu.SaveNewToDbRow(newRow);
      }
      OutputLog.LOG_TIME("All 'Business Unit' elements written.", OutputLog.LOG_TYPE.ERROR);

      return true;
    }

    /// <summary>
    /// Infrastructure domains are written from a sorted copy, so SoaBrowser's own collection keeps
    /// its order.
    /// </summary>
    private static bool copyAllHostingEnvsToRecords(UtilDB dbUtil)
    {
      var all = SoaBrowser.AllHostingEnvs.ToList();

      all.Sort();

      DataRow newRow;

      foreach (var host in all)
      {
        newRow = dbUtil.DataSet.Tables[0].NewRow();
        dbUtil.DataSet.Tables[0].Rows.Add(newRow);

        host.SaveNewToDbRow(newRow);
      }
      OutputLog.LOG_TIME("All 'InfrastructureDomain' (HostingEntity) elements written.", OutputLog.LOG_TYPE.ERROR);

      return true;
    }

    private static bool copyAllAdministratorsToRecords(UtilDB dbUtil)
    {
      var all = SoaBrowser.AllAdministrators.ToList();

      all.Sort();

      DataRow newRow;

      foreach (var admin in all)
      {
        newRow = dbUtil.DataSet.Tables[0].NewRow();
        dbUtil.DataSet.Tables[0].Rows.Add(newRow);

        admin.SaveNewToDbRow(newRow);
      }
      OutputLog.LOG_TIME("All 'Administrator' elements written.", OutputLog.LOG_TYPE.ERROR);

      return true;
    }

    /// <summary>
    /// When add-on properties are enabled, each application is made to carry them before its row is
    /// written. The list taken above holds the same application objects, so they are written with
    /// the properties in place.
    /// </summary>
    private static bool copyAllApplicationsToRecords(UtilDB dbUtil)
    {
      // fill dynamic props if these are enabled
      List<ApplEntity> all = SoaBrowser.AllApplications.ToList();

      if (ApplEntity.HasAddOnProperties)
      {
        foreach (var a in SoaBrowser.AllApplications)
        {
          a.EnsureAddOnProperties();
        }
      }

      return copyAllAppSortsToRecords(dbUtil, all, "Application");
    }

    private static bool copyAllApplVersionsToRecords(UtilDB dbUtil)
    {
      List<ApplEntity> all = SoaBrowser.AllApplVersions.ToList();

      return copyAllAppSortsToRecords(dbUtil, all, "Application Version");
    }

    /// <summary>
    /// AllDeployedApplications is passed without a copy, so the sort in copyAllAppSortsToRecords
    /// reorders that list itself. The two callers above pass copies instead.
    /// </summary>
    private static bool copyAllDeployedAppsToRecords(UtilDB dbUtil)
    {
      var all = SoaBrowser.AllDeployedApplications;

      return copyAllAppSortsToRecords(dbUtil, all, "Deployed Application");
    }

    /// <summary>
    /// Sorts the given list in place with ApplEntity's default ordering, then writes one row per
    /// application; name is used only in the log line.
    /// </summary>
    private static bool copyAllAppSortsToRecords(UtilDB dbUtil, List<ApplEntity> apps, string name)
    {
      apps.Sort();

      DataRow newRow;

      foreach (var app in apps)
      {
        newRow = dbUtil.DataSet.Tables[0].NewRow();

        dbUtil.DataSet.Tables[0].Rows.Add(newRow);

        app.SaveNewToDbRow(newRow);
      }
      OutputLog.LOG_TIME("All '" + name + "' elements written.", OutputLog.LOG_TYPE.ERROR);

      return true;
    }

    /// <summary>
    /// Sorts AllComposites in place, not a copy, before writing one row per composite.
    /// </summary>
    private static bool copyAllCompositesToRecords(UtilDB dbUtil)
    {
      var composites = SoaBrowser.AllComposites;
      composites.Sort();

      DataRow newRow;

      foreach (var app in composites)
      {
        newRow = dbUtil.DataSet.Tables[0].NewRow();

        dbUtil.DataSet.Tables[0].Rows.Add(newRow);

        app.SaveNewToDbRow(newRow);
      }
      OutputLog.LOG_TIME("All 'Composite Application' elements written.", OutputLog.LOG_TYPE.ERROR);

      return true;
    }

    private static bool copyAllServicesToRecords(UtilDB dbUtil)
    {
      var srvs = SoaBrowser.AllServices;

      return copyAllSrvSortsToRecords(dbUtil, srvs, "Service");
    }

    private static bool copyAllServiceVersionsToRecords(UtilDB dbUtil)
    {
      var srvs = SoaBrowser.AllServiceVersions;

      return copyAllSrvSortsToRecords(dbUtil, srvs, "ServiceVersion");
    }

    private static bool copyAllDeployedServicesToRecords(UtilDB dbUtil)
    {
      var srvs = SoaBrowser.AllDeployedServices;

      return copyAllSrvSortsToRecords(dbUtil, srvs, "DeployedService");
    }

    /// <summary>
    /// Sorts the passed list itself. The three callers above pass SoaBrowser's own lists (services,
    /// service versions, deployed services), so those are left reordered.
    /// </summary>
    private static bool copyAllSrvSortsToRecords(UtilDB dbUtil, List<ServiceEntity> srvs, string name)
    {
      srvs.Sort();

      DataRow newRow;

      foreach (var srv in srvs)
      {
        newRow = dbUtil.DataSet.Tables[0].NewRow();

        dbUtil.DataSet.Tables[0].Rows.Add(newRow);

        srv.SaveNewToDbRow(newRow);
      }
      OutputLog.LOG_TIME("All '" + name + "' elements written.", OutputLog.LOG_TYPE.ERROR);

      return true;
    }

    private static bool copyAllConnectorsToRecords(UtilDB dbUtil)
    {
      var all = SoaBrowser.AllConnectors;

      return copyAllConnSortsToRecords(dbUtil, all, "Connector");
    }

    private static bool copyAllDeployedConnectorsToRecords(UtilDB dbUtil)
    {
      var all = SoaBrowser.AllDeployedConnectors;

      return copyAllConnSortsToRecords(dbUtil, all, "DeployedConnector");
    }

    /// <summary>
    /// Like the service variant, this sorts SoaBrowser's connector lists in place before writing.
    /// </summary>
    private static bool copyAllConnSortsToRecords(UtilDB dbUtil, List<ConnectorEntity> connectors, string name)
    {
      connectors.Sort();

      DataRow newRow;

      foreach (var conn in connectors)
      {
        newRow = dbUtil.DataSet.Tables[0].NewRow();

        dbUtil.DataSet.Tables[0].Rows.Add(newRow);

        conn.SaveNewToDbRow(newRow);
      }
      OutputLog.LOG_TIME("All '" + name + "' elements written.", OutputLog.LOG_TYPE.ERROR);

      return true;
    }

    /// <summary>
    /// Mediated endpoints are sorted and written first; direct endpoints are appended after them in
    /// their original order.
    /// </summary>
    private static bool copyAllEndpointsToRecords(UtilDB dbUtil)
    {
      var eps = SoaBrowser.AllMediatedEndpointsDB.ToList();

      eps.Sort();

      eps.AddRange(SoaBrowser.AllDirectEndpointsDB.ToList());

      DataRow newRow;

      foreach (var ep in eps)
      {
        newRow = dbUtil.DataSet.Tables[0].NewRow();

        dbUtil.DataSet.Tables[0].Rows.Add(newRow);

        ep.SaveNewToDbRow(newRow);
      }
      OutputLog.LOG_TIME("All Endpoint elements written.", OutputLog.LOG_TYPE.ERROR);

      return true;
    }

    /// <summary>
    /// Writes every ConsumedBy link of every service version, in the order of AllServiceVersions
    /// and then of each link list.
    /// </summary>
    private static bool copyAllDesignTimeLinksToRecords(UtilDB dbUtil)
    {
      DataRow newRow;

      foreach (var version in SoaBrowser.AllServiceVersions)
      {
        foreach (var link in version.ConsumedBy)
        {
          newRow = dbUtil.DataSet.Tables[0].NewRow();

          dbUtil.DataSet.Tables[0].Rows.Add(newRow);

          link.SaveNewToDbRow(newRow);
        }
      }

      OutputLog.LOG_TIME("All 'Design Time Link' elements written.", OutputLog.LOG_TYPE.ERROR);

      return true;
    }

    /// <summary>
    /// Writes all consumer links of mediated endpoints first, then those of direct endpoints, each
    /// group walked over a sorted copy of its endpoint list.
    /// </summary>
    private static bool copyAllRuntimeLinksToRecords(UtilDB dbUtil)
    {
      DataRow newRow;

      var all = SoaBrowser.AllMediatedEndpointsDB.ToList();
      all.Sort();

      foreach (var endpoint in all)
      {
        foreach (var link in endpoint.ConsumedBy)
        {
          newRow = dbUtil.DataSet.Tables[0].NewRow();

          dbUtil.DataSet.Tables[0].Rows.Add(newRow);

          link.SaveNewToDbRow(newRow);
        }
      }

      var all2 = SoaBrowser.AllDirectEndpointsDB.ToList();
      all2.Sort();

      foreach (var endpoint in all2)
      {
        foreach (var link in endpoint.ConsumedBy)
        {
          newRow = dbUtil.DataSet.Tables[0].NewRow();

          dbUtil.DataSet.Tables[0].Rows.Add(newRow);

          link.SaveNewToDbRow(newRow);
        }
      }

      OutputLog.LOG_TIME("All 'Runtime Link' elements written.", OutputLog.LOG_TYPE.ERROR);

      return true;
    }

    private static bool copyAllIntermediariesToRecords(UtilDB dbUtil)
    {
      // Intermediaries are written in collection order, without sorting.
      foreach (IntermediaryEntity s in SoaBrowser.AllIntermediaries)
      {
        DataRow newRow = dbUtil.DataSet.Tables[0].NewRow();
        dbUtil.DataSet.Tables[0].Rows.Add(newRow);

        s.SaveNewToDbRow(newRow);
      }
      OutputLog.LOG_TIME("All Intermediary elements written.", OutputLog.LOG_TYPE.ERROR);

      return true;
    }

    private static bool copyAllHostsToRecords(UtilDB dbUtil)
    {
      // Hosts are written unsorted. Their ids must match those the ServerAddress and other pivot
      // tables reference later, which come from the same host objects.
      foreach (HostEntity h in SoaBrowser.AllHosts)
      {
        DataRow newRow = dbUtil.DataSet.Tables[0].NewRow();
        dbUtil.DataSet.Tables[0].Rows.Add(newRow);

        h.SaveNewToDbRow(newRow);
      }
      OutputLog.LOG_TIME("All Host (Server) elements written.", OutputLog.LOG_TYPE.ERROR);

      return true;
    }

    // update each row in db with 'portfolio & lifecycle' info
    public static bool SavePortfolioInfo(UtilDB dbUtil)
    {
      // Unlike the full save, this loads all existing Application rows and updates each in place.
      // A row is matched to a model application by id. Rows with no match are logged and skipped,
      // and an empty table counts as failure. After the rows are saved, the add-on properties
      // schema is written into Housekeeping.
      var query = @"SELECT * FROM Application ";

      if (!dbUtil.Load(query, "id"))
      {
        LOG_ERROR("--ERROR on DB query (" + query + "): " + dbUtil.LastError);
        return false;
      }

      if (dbUtil.DataSet.Tables[0].Rows.Count == 0)
      {
        LOG_ERROR("Application table row count = 0!");
        return false;
      }

      try
      {
        var allApps = SoaBrowser.AllApplications.ToList();

        foreach (DataRow row in dbUtil.DataSet.Tables[0].Rows)
        {
          // Each row is matched by a linear search over the application list on IdDB, so the cost
          // grows with rows times applications.
          ApplEntity appTemp = allApps.Find(a => a.IdDB == row.Field<int>("id"));

          if (appTemp == null)
          {
            LOG_ERROR("-- Cannot find Application corresponding to the DB Application entry name = " + row.Field<string>("name") + " id=" + row.Field<int>("id"));
            continue;
          }

          // A refused row throws before dbUtil.Save runs, so none of the rows changed in this call
          // are written.
          if (!appTemp.SaveToDbRow(row))
            throw new Exception("Failed to write the application " + appTemp.Name);
        }

        if (!dbUtil.Save())
        {
          LOG_ERROR("--ERROR updating portfolio in all records of Application table: ' >>    DB error: " + dbUtil.LastError);
          return false;
        }
      }
      catch (Exception ex)
      {
        EXCEPTION("SavePortfolioInfo: ", ex);
        return false;
      }

      // The schema is serialized to text in memory and passed to saveApplPropertiesSchema.
      StringWriter sw = new StringWriter();

      ApplEntity.AddOnPropertiesSchema.Write(sw);

      var txt = sw.ToString();

      return saveApplPropertiesSchema(dbUtil, txt);

    }

    /// <summary>
    /// Writes into portfolioSchema of the single non-lock Housekeeping row. Anything other than
    /// exactly one such row is logged as an error and returns false before any write.
    /// </summary>
    private static bool saveApplPropertiesSchema(UtilDB dbUtil, string schemaString)
    {
      var query = @"SELECT * FROM Housekeeping WHERE name <> 'Lock'";

      if (!dbUtil.Load(query, "id"))
      {
        LOG_ERROR("--ERROR on DB query (" + query + "): " + dbUtil.LastError);
        return false;
      }

      if (dbUtil.DataSet.Tables[0].Rows.Count != 1)
      {
        LOG_ERROR("Housekeeping table row count = " + dbUtil.DataSet.Tables[0].Rows.Count + " (must be 1)");
        return false;
      }

      try
      {
        dbUtil.DataSet.Tables[0].Rows[0]["portfolioSchema"] = schemaString + "\r\n"; // called always at low volume. OK to construct string with EOL;

        if (!dbUtil.Save())
        {
          LOG_ERROR("--ERROR updating portfolioSchema in the Housekeeping table: ' >>    DB error: " + dbUtil.LastError);
          return false;
        }

        return true;
      }
      catch (Exception ex)
      {
        EXCEPTION("TRANS_TryUpdateRuntimeUse: ", ex);
        return false;
      }
    }


    /// <summary>
    /// With legacy set, the older upgrade steps run first, in order, and then the two newer steps
    /// run for every database. The |= operator evaluates every call, so each step runs even after
    /// an earlier one changed something. An exception stops the chain and returns false; dbChanged
    /// then reflects only the steps that completed.
    /// </summary>
    public static bool UpgradeDB(string fileName, bool legacy, out bool dbChanged)
    {

      var dbUtil = new UtilDB(SoaBrowser.ConnectionString);

      var returnValue = false;
      dbChanged = false;

      try
      {
        if (legacy)
        {
        // The order matters: upgradeDatabase8 drops the PolicyKey tables and recreates them
        // through upgradeDatabase3, and upgradeDbNew1 later adds flags to the recreated PolicyKey
        // table.
        dbChanged |= upgradeDatabaseArch(dbUtil);
        dbChanged |= upgradeDatabase0(dbUtil);
        dbChanged |= upgradeDatabase1(dbUtil);
        dbChanged |= upgradeDatabase3(dbUtil);
        dbChanged |= upgradeDatabase5(dbUtil);
        dbChanged |= upgradeDatabase6(dbUtil);
        dbChanged |= upgradeDatabase7(dbUtil);
        dbChanged |= upgradeDatabase8(dbUtil);
        dbChanged |= upgradeDatabase9(dbUtil);
        }

        dbChanged |= upgradeDbNew1(dbUtil);
        dbChanged |= upgradeDbNew2(dbUtil);

        returnValue = true; // all success

      }
      catch (Exception ex)
      {
        OutputLog.PROCESS_EXCEPTION_NOTIFY("Database upgrade (or upgrade check) failed", ex);
      }
      finally
      {
        dbUtil.Dispose();
      }

      return returnValue;
    }

    //======================================================= upgradeDb2RC

    private static bool upgradeDatabase0(UtilDB dbUtil)
    {
      // Adds url2 to RuntimeRegistry and returns true only when the column was missing before.
      var dbChanged = false;

      var columnName = "url2";
      var def = "VARCHAR(512) DEFAULT ''";

      dbChanged |= AddDbColumn(dbUtil, "RuntimeRegistry", columnName, def);

      if (dbChanged)
        OutputLog.LOG_NOTIFY("Database upgrade (adding column 'url2' to 'RuntimeRegistry') completed.", OutputLog.LOG_TYPE.ERROR);

      return dbChanged;
    }

    private static bool upgradeDatabase1(UtilDB dbUtil)
    {
      // Adds uuidExt to twelve tables (the eleven listed and Intermediary) and product to
      // Intermediary. The |= operator checks every table even after one has changed.
      var dbChanged = false;

      var columnName = "uuidExt";
      var def = "VARCHAR(60) DEFAULT ''";
  
      dbChanged |= AddDbColumn(dbUtil, "Server", columnName, def);
      dbChanged |= AddDbColumn(dbUtil, "Organization", columnName, def);
      dbChanged |= AddDbColumn(dbUtil, "BusinessUnit", columnName, def);
      dbChanged |= AddDbColumn(dbUtil, "ApplComposite", columnName, def);
      dbChanged |= AddDbColumn(dbUtil, "Application", columnName, def);
      dbChanged |= AddDbColumn(dbUtil, "DeployedApplication", columnName, def);
      dbChanged |= AddDbColumn(dbUtil, "Service", columnName, def);
      dbChanged |= AddDbColumn(dbUtil, "DeployedService", columnName, def);
      dbChanged |= AddDbColumn(dbUtil, "Connector", columnName, def);
      dbChanged |= AddDbColumn(dbUtil, "DeployedConnector", columnName, def);
      dbChanged |= AddDbColumn(dbUtil, "Endpoint", columnName, def);

      dbChanged |= AddDbColumn(dbUtil, "Intermediary", "product", "VARCHAR(120) DEFAULT ''");
      dbChanged |= AddDbColumn(dbUtil, "Intermediary", columnName, def);

      if (dbChanged)
        OutputLog.LOG_NOTIFY("Database upgrade (adding column 'uuidExt') completed.", OutputLog.LOG_TYPE.ERROR);

      return dbChanged;
    }

    // new table names added
    #region UPG_PolicyKeys

    private static bool upgradeDbTableF(UtilDB dbUtil, string table, string columnName, Dictionary<string, string> defs)
    {
      // Looks up the column's definition by its name. A name missing from defs throws
      // KeyNotFoundException, which UpgradeDB catches, and that aborts the remaining steps.
      return AddDbColumn(dbUtil, table, columnName, defs[columnName]);
    }

    private static bool AddDbColumn(UtilDB dbUtil, string table, string columnName, string definition)
    {
      // Errors from AddColumnIfMissing are logged, not thrown, so the upgrade goes on with the
      // next column. The return value comes from alreadyExisted, so callers count a change only
      // when the column was absent beforehand.
      var dbChanged = dbUtil.AddColumnIfMissing(table, columnName, definition, out bool alreadyExisted);

      if (!string.IsNullOrWhiteSpace(dbUtil.LastError))
      {
        OutputLog.LOG_NOTIFY("Database upgrade check (" + table + ", " + columnName + ") failed: " + dbUtil.LastError, OutputLog.LOG_TYPE.ERROR);
      }
      else if (dbChanged && !alreadyExisted)
        OutputLog.LOG("Table '" + table + "' upgraded. Column added: " + columnName, OutputLog.LOG_TYPE.ERROR);

      return !alreadyExisted; // changed only if the column didn't exist before!
    }

    private static bool DropDbColumn(UtilDB dbUtil, string table, string columnName)
    {
      // This is the counterpart of AddDbColumn: errors are logged, and true means the column
      // existed before the call.
      var dbChanged = dbUtil.RemoveColumnIfPresent(table, columnName, out bool wasAbsent);

      if (!string.IsNullOrWhiteSpace(dbUtil.LastError))
      {
        OutputLog.LOG_NOTIFY("Database upgrade check (" + table + ", " + columnName + ") failed: " + dbUtil.LastError, OutputLog.LOG_TYPE.ERROR);
      }
      else if (dbChanged && !wasAbsent)
        OutputLog.LOG("Table '" + table + "' upgraded. Column dropped: " + columnName, OutputLog.LOG_TYPE.ERROR);

      return !wasAbsent; // changed only if the column was present before!
    }

    /// <summary>
    /// Creates the composite and connector tables and their pivot tables with IF NOT EXISTS, so
    /// existing tables are left as they are. Each failing statement is logged and the next one
    /// still runs. The method always returns true, so a legacy upgrade always reports the database
    /// as changed.
    /// </summary>
    private static bool upgradeDatabaseArch(UtilDB dbUtil)
    {
      var queries = new List<string>();

      queries.Add("CREATE TABLE IF NOT EXISTS ApplComposite (`id` INT,`xml` VARCHAR(10240),`description` VARCHAR(1024),`name` VARCHAR(512),`sourceURL` VARCHAR(512),`external` INT,`BusinessUnit` INT,PRIMARY KEY(`id`),FOREIGN KEY(`BusinessUnit`) REFERENCES `BusinessUnit`(`id`))");
      queries.Add("CREATE TABLE IF NOT EXISTS ApplicationApplComposite (id INT PRIMARY KEY,xml VARCHAR (10240),description VARCHAR (1024),Application INT,ApplComposite INT,FOREIGN KEY (Application) REFERENCES Application (id),FOREIGN KEY (ApplComposite) REFERENCES ApplComposite (id))");

      queries.Add("CREATE TABLE IF NOT EXISTS Connector (id\tINT,name\tVARCHAR(512),description\tVARCHAR(1024),type\tVARCHAR(16),xml\tVARCHAR(10240),sourceURL\tVARCHAR(512),PRIMARY KEY(id))");
      queries.Add("CREATE TABLE IF NOT EXISTS DeployedConnector (id\tINT,name\tVARCHAR(512),description\tVARCHAR(1024),xml\tVARCHAR(10240),sourceURL\tVARCHAR(512),Connector\tINT,ServiceDomain\tINT,Intermediary\tINT,PRIMARY KEY(id),FOREIGN KEY(Connector) REFERENCES Connector(id),FOREIGN KEY(ServiceDomain) REFERENCES ServiceDomain(id),FOREIGN KEY(Intermediary) REFERENCES Intermediary(id))");
      queries.Add("CREATE TABLE IF NOT EXISTS ApplicationVersionConnector (id\tINT,xml\tVARCHAR(10240),description\tVARCHAR(1024),applRole\tINT,ApplicationVersion\tINT,Connector\tINT,PRIMARY KEY(id),FOREIGN KEY(ApplicationVersion) REFERENCES ApplicationVersion(id),FOREIGN KEY(Connector) REFERENCES Connector(id))");
      queries.Add("CREATE TABLE IF NOT EXISTS DeployedApplicationConnector (id INT PRIMARY KEY, xml VARCHAR (10240), description VARCHAR (1024), applRole\tINT,DeployedApplication INT, DeployedConnector INT, FOREIGN KEY (DeployedApplication) REFERENCES DeployedApplication (id), FOREIGN KEY (DeployedConnector) REFERENCES DeployedConnector (id))");

      var reportCompletion = true;
      

      // This looks up the Connector table in sqlite_master. ExecuteScalar gives the first column
      // of the first row, or null when there is no such table.
      var v = dbUtil.ExecuteScalar("SELECT * FROM sqlite_master WHERE name ='Connector' and type='table'; "); 

      if (!string.IsNullOrWhiteSpace(dbUtil.LastError))
      {
        OutputLog.LOG_NOTIFY("Database upgrade check (legacy) failed: " + dbUtil.LastError, OutputLog.LOG_TYPE.ERROR);
      }
      else
      {
        // For example, a legacy file without a Connector table yields null, so the completion
        // notice is shown. If the check itself failed, reportCompletion stays true.
        reportCompletion = v == null || v.ToString().Length == 0;
      }

      foreach (var query in queries)
      {
        dbUtil.ExecuteScalar(query);

        if (!string.IsNullOrWhiteSpace(dbUtil.LastError))
        {
          OutputLog.LOG_NOTIFY("Database upgrade (legacy) failed: " + dbUtil.LastError, OutputLog.LOG_TYPE.ERROR);
        }

      }

      if (reportCompletion)
      {
        OutputLog.LOG_NOTIFY($"Database upgrade (legacy) completed", OutputLog.LOG_TYPE.ERROR);
      }

      return true;
    }

    /// <summary>
    /// Returns false both when the table is missing and when the check fails; the error is logged
    /// only in the failing case.
    /// </summary>
    private static bool checkTableExists(UtilDB dbUtil, string table)
    {
      var stat = dbUtil.DoesTableExist(table);

      if (!stat && !string.IsNullOrWhiteSpace(dbUtil.LastError))
      {
        OutputLog.LOG_NOTIFY($"Database upgrade check table '{table}' exists failed: " + dbUtil.LastError, OutputLog.LOG_TYPE.ERROR);
      }

      return stat;
    }
    private static bool upgradeDatabase3(UtilDB dbUtil)
    {
      // The non-short-circuit | runs all three checks, so each one logs its own error.
      var changed =
      !checkTableExists(dbUtil, "PolicyKey") |
      !checkTableExists(dbUtil, "ApplicationPolicyKey") |
      !checkTableExists(dbUtil, "DeployedApplicationPolicyKey");

      if (!changed)
        return false; // tables do exist, no upgrade is needed

      var queries = new List<string>();

      // All three statements use IF NOT EXISTS, so when only one table is missing, the other two
      // keep their rows.
      queries.Add("CREATE TABLE IF NOT EXISTS PolicyKey (id\tINT PRIMARY KEY,xml\tVARCHAR(10240),description\tVARCHAR(1024),name\tVARCHAR(512),restrictionType INT NOT NULL DEFAULT 0,typeName\tVARCHAR(32) NOT NULL DEFAULT '',realmScope\tINT NOT NULL DEFAULT 0,ServiceDomain\tINT NOT NULL DEFAULT -1,FOREIGN KEY(ServiceDomain) " +
        "REFERENCES ServiceDomain(id))");

      queries.Add("CREATE TABLE IF NOT EXISTS ApplicationPolicyKey (id\tINT PRIMARY KEY,xml\tVARCHAR(10240),description\tVARCHAR(1024),Application\tINT,PolicyKey\tINT,FOREIGN KEY(Application) REFERENCES Application(id),FOREIGN KEY(PolicyKey) REFERENCES PolicyKey(id))");

      queries.Add("CREATE TABLE IF NOT EXISTS DeployedApplicationPolicyKey (id\tINT PRIMARY KEY,xml\tVARCHAR(10240),description\tVARCHAR(1024),DeployedApplication\tINT,PolicyKey\tINT,FOREIGN KEY(DeployedApplication) REFERENCES DeployedApplication(id),FOREIGN KEY(PolicyKey) REFERENCES PolicyKey(id))");

      var changed2 = true;

      foreach (var query in queries)
      {
        dbUtil.ExecuteScalar(query);

        if (!string.IsNullOrWhiteSpace(dbUtil.LastError))
        {
          OutputLog.LOG_NOTIFY("Adding table 'PolicyKey' and the related pivot-tables failed: " + dbUtil.LastError, OutputLog.LOG_TYPE.ERROR);
        }
      }

      if (changed2)
      {
        OutputLog.LOG_NOTIFY($"Database table 'PolicyKey' and the related pivot-tables added", OutputLog.LOG_TYPE.ERROR);
      }

      return true;
    }


    #endregion UPG_PolicyKeys

    // flags added to  Endpoint table
    private static bool upgradeDatabase5(UtilDB dbUtil)
    {
      // Adds the flags column to Endpoint; upgradeDbNew1 later asks for the same column and then
      // sees it already present.
      var dbChanged = false;

      var columnName = "flags";
      var def = "INT DEFAULT 0 NOT NULL";

      dbChanged |= AddDbColumn(dbUtil, "Endpoint", columnName, def);

      if (dbChanged)
        OutputLog.LOG_NOTIFY("Database upgrade (adding column 'flags' to 'Endpoint') completed.", OutputLog.LOG_TYPE.ERROR);

      return dbChanged;
    }


    /// <summary>
    /// Adds generic to Application and to BusinessUnit, and the notice names only the tables that
    /// changed. For example, if only BusinessUnit lacked the column, the text reads "adding column
    /// 'generic' to 'BusinessUnit') completed."
    /// </summary>
    private static bool upgradeDatabase6(UtilDB dbUtil)
    {
      var dbCh1 = false;
      var dbCh2 = false;

      var columnName = "generic";
      var def = "INT DEFAULT 0 NOT NULL";

      dbCh1 = AddDbColumn(dbUtil, "Application", columnName, def);
      dbCh2 = AddDbColumn(dbUtil, "BusinessUnit", columnName, def);

      if (dbCh1 || dbCh2)
      {
        OutputLog.LOG_NOTIFY("Database upgrade (adding column 'generic' to" + (dbCh1 ? " 'Application'" : "") +
           (dbCh2 ? " 'BusinessUnit'" : "") + ") completed.", OutputLog.LOG_TYPE.ERROR);

        return true;
      }

      return false;
    }

    /// <summary>
    /// Drops ServerAddressRange and AddressRange where they exist; returns false with no notice
    /// when neither is present.
    /// </summary>
    private static bool upgradeDatabase7(UtilDB dbUtil)
    {
      // drop tables ServerAddressRange & AddressRange

      var dbChanged = false;

      var queries = new List<string>();

      if (checkTableExists(dbUtil, "ServerAddressRange"))
      {
        dbChanged = true;
        queries.Add("DROP TABLE ServerAddressRange;");
      }

      if (checkTableExists(dbUtil, "AddressRange"))
      {
        dbChanged = true;
        queries.Add("DROP TABLE AddressRange;");
      }

      if (!dbChanged)
        return false;

      foreach (var query in queries)
      {
        dbUtil.ExecuteScalar(query);

        if (!string.IsNullOrWhiteSpace(dbUtil.LastError))
        {
          OutputLog.LOG_NOTIFY("Database upgrade failed: " + dbUtil.LastError, OutputLog.LOG_TYPE.ERROR);
        }
      }

      if (dbChanged)
      {
        OutputLog.LOG_NOTIFY("Database upgrade (deleting 'ServerAddressRange', 'AddressRange') completed.", OutputLog.LOG_TYPE.ERROR);
      }

      return dbChanged;
    }

    /// <summary>
    /// Runs only when the PolicyKey table has an Intermediary column. It drops the pivot tables
    /// before PolicyKey, which they reference, and then recreates all three through
    /// upgradeDatabase3. That call finds them missing and returns true. DROP TABLE discards every
    /// stored policy key and pairing.
    /// </summary>
    private static bool upgradeDatabase8(UtilDB dbUtil)
    {
      if(!dbUtil.DoesColumnExist("PolicyKey", "Intermediary"))
        return false;

      var queries = new List<string>();

      if (checkTableExists(dbUtil, "DeployedApplicationPolicyKey"))
      {
        queries.Add("DROP TABLE DeployedApplicationPolicyKey;");
      }

      if (checkTableExists(dbUtil, "ApplicationVersionPolicyKey"))
      {
        queries.Add("DROP TABLE ApplicationVersionPolicyKey;");
      }

      if (checkTableExists(dbUtil, "ApplicationPolicyKey"))
      {
        queries.Add("DROP TABLE ApplicationPolicyKey;");
      }

      if (checkTableExists(dbUtil, "PolicyKey"))
      {
        queries.Add("DROP TABLE PolicyKey;");
      }

      foreach (var query in queries)
      {
        dbUtil.ExecuteScalar(query);

        if (!string.IsNullOrWhiteSpace(dbUtil.LastError))
        {
          OutputLog.LOG_NOTIFY("Database upgrade #8 failed: " + dbUtil.LastError, OutputLog.LOG_TYPE.ERROR);
        }
      }

      return upgradeDatabase3(dbUtil);
    }

    private static bool upgradeDatabase9(UtilDB dbUtil)
    {
      // Adds targetNameSpace and definitionName to ServiceVersion; each column is checked
      // independently of the other.
      var dbChanged = false;

      var columnName = "targetNameSpace";
      var def = "VARCHAR(512) DEFAULT ''";

      dbChanged |= AddDbColumn(dbUtil, "ServiceVersion", columnName, def);

      if (dbChanged)
        OutputLog.LOG_NOTIFY("Database upgrade (adding column 'targetNameSpace' to 'ServiceVersion') completed.", OutputLog.LOG_TYPE.ERROR);

      columnName = "definitionName";
      def = "VARCHAR(512) DEFAULT ''";

      dbChanged |= AddDbColumn(dbUtil, "ServiceVersion", columnName, def);

      if (dbChanged)
        OutputLog.LOG_NOTIFY("Database upgrade (adding column 'definitionName' to 'ServiceVersion') completed.", OutputLog.LOG_TYPE.ERROR);

      return dbChanged;
    }


    //=========================
    private static bool upgradeDbNew1(UtilDB dbUtil)
    {
      // Shares one definition dictionary across the calls; every column requested here must have
      // an entry, or upgradeDbTableF throws. A column that already exists, such as Endpoint flags
      // after upgradeDatabase5, counts as no change.
      var changed = false;

      var definitions = new Dictionary<string, string>
      {
        { "uuidExt", "VARCHAR(60) DEFAULT ''" },
        { "flags", "INT NOT NULL DEFAULT 0" },
        { "ServiceDomain", "INT" }
      };


      changed |= upgradeDbTableF(dbUtil, "InfrastructureDomain", "uuidExt", definitions);
      changed |= upgradeDbTableF(dbUtil, "InfrastructureDomain", "flags", definitions);
      changed |= upgradeDbTableF(dbUtil, "Endpoint", "flags", definitions);
      changed |= upgradeDbTableF(dbUtil, "Address", "flags", definitions);
      changed |= upgradeDbTableF(dbUtil, "PolicyKey", "flags", definitions);


      if (changed)
        OutputLog.LOG_NOTIFY("Database upgrade (adding columns 'uuidExt' to: InfrastructureDomain\r\n and 'flags' to: InfrastructureDomain, Endpoint, Address and PolicyKey) completed.", OutputLog.LOG_TYPE.ERROR);

      return changed;
    }

    private static bool upgradeDbNew2(UtilDB dbUtil)
    {
      // Adds two integer columns to RuntimeServiceUse and routing to Endpoint, each only when
      // missing.
      var changed = false;

      var definitions = new Dictionary<string, string>
      {
        {"relSourceAlgIdx", "INT NOT NULL DEFAULT 0" },
        {"relSourceLog", "INT NOT NULL DEFAULT 0" },
        {"routing", "VARCHAR(512) DEFAULT ''" }

      };

      changed |= upgradeDbTableF(dbUtil, "RuntimeServiceUse", "relSourceAlgIdx", definitions);
      changed |= upgradeDbTableF(dbUtil, "RuntimeServiceUse", "relSourceLog", definitions);

      changed |= upgradeDbTableF(dbUtil, "Endpoint", "routing", definitions);

      if (changed)
        OutputLog.LOG_NOTIFY("Database upgrade (adding columns 'relSourceExt1', 'relSourceExt2' to: RuntimeServiceUse  and 'routing' to: Endpoint) completed.", OutputLog.LOG_TYPE.ERROR);

      return changed;
    }

    //===================================================== CreateNewDB 

    public static bool CreateNewDB(string fileName, string orgName, bool addGenericBu = false)
    {
      // Builds the statements for a fresh database. First come the pieces of the embedded createdb
      // script split on ';', with empty pieces dropped. Then the home organization is inserted
      // with id 0 inside an explicit transaction. Last comes a generic business unit "BU" with id
      // 0 belonging to organization 0. A null orgName becomes an empty name, and single quotes are
      // doubled for the SQL literal, so A'B is stored from 'A''B'.
      var insertHomeOrganization = "INSERT INTO Organization (id, xml, description, name, sourceURL) VALUES(0,'','','" + (orgName ?? "").Replace("'", "''") + "','');";
      var commit = "COMMIT;";
      var beginTransaction = "BEGIN TRANSACTION;";
      var insertDefaultBusinessUnit = "INSERT INTO BusinessUnit (id, xml, description, name, Organization, sourceURL, generic) VALUES(0,'','','BU',0,'',1);";

      // Splitting on ';' removes the separators themselves, so each script piece reaches
      // UtilDB.CreateNewDB without its semicolon.
      var statements = Properties.Resources.createdb.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();

      statements.ForEach(s => s.Append(';'));

      statements.Add(beginTransaction);
      statements.Add(insertHomeOrganization);
      statements.Add(commit);

      // The business unit insert follows the COMMIT, so it runs outside the explicit transaction.
      statements.Add(insertDefaultBusinessUnit);


      return UtilDB.CreateNewDB(fileName, statements);
    }

    #region HELPER_METHODS

    /// <summary>
    /// Stores the prefixed context plus the text that OutputLog.PROCESS_EXCEPTION returns in the
    /// shared last-error field; no exception is rethrown.
    /// </summary>
    private static void EXCEPTION(string context, Exception ex)
    {
      string lit = ">>INTERNAL ERROR in " + context;
      m_lastError = lit + ">> " + OutputLog.PROCESS_EXCEPTION(lit, ex, false);
    }

    /// <summary>
    /// Overwrites the shared last-error text and logs it.
    /// </summary>
    private static void LOG_ERROR(string err)
    {
      m_lastError = err;
      OutputLog.LOG(m_lastError, OutputLog.LOG_TYPE.ERROR);
    }

    /// <summary>
    /// Records the text on the command itself, where callers read it, and logs it.
    /// </summary>
    private static void SET_COMMAND_ERROR(string errorText, ReconcileCommand command)
    {
      command.LastError = errorText;
      OutputLog.LOG(command.LastError, OutputLog.LOG_TYPE.ERROR);
    }

    private static void CLEAR_COMMAND_ERROR(ReconcileCommand command)
    {
      command.LastError = "";
    }

    #endregion

    /// <summary>
    /// Shared by every static operation; the last writer wins, whichever command or save it came
    /// from.
    /// </summary>
    private static string m_lastError = "";

    private static string m_lastBackupPath = "";

    /// <summary>
    /// Starts false. It becomes true only after a successful LockDB, a failed UnlockDB, or a save
    /// that has written the Housekeeping rows.
    /// </summary>
    private static bool m_databaseLocked = false;
  }
}
