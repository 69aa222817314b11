/*
 * Abstract base that holds settings shared by report utilities: data root, translation file, root
 * URL, web-application credentials, business-unit arrays, a debug flag and the last error text.
 * Its directory helpers build "log" and "miscData" paths under m_dataRoot and create them when
 * absent. On any exception they store the message in LastError, pass it to
 * OutputLog.PROCESS_EXCEPTION, and return null, so callers must check the result for null.
 */
using System;
using System.Collections.Generic;

using SelroRel;

namespace SoaScapeRep
{
    public abstract class ReportUtilCommon
    {
        protected static string c_version = "v 3.0";

        protected string m_translationsFile = "";
        protected string m_dataRoot = "";

        // Used to process the location parameter
        protected string m_rootURL = "";
        protected string m_reportsFolder = "reports";

        protected Dictionary<string, string> m_translations;

        // Used for access to SOAScape Web Application
        protected string m_userid = "";
        protected string m_password = "";
        protected string m_domain = "";
        
        protected bool m_windowsAuthentication = false; 
        protected bool hasCredentials = false;

        protected System.Net.ICredentials m_credentials;

        protected BusinessUnitEntity[] m_allInternalBusinessUnits;

        protected BusinessUnitEntity[] m_allExternalBusinessUnits;

        /// <summary>
        /// Starts as null rather than an empty list, so code reading it must handle null until it
        /// is assigned.
        /// </summary>
        protected List<BusinessUnitEntity[]> m_BusinessUnits = null;

        public bool DEBUG
        {
            get;
            set;
        } = false;

        public string LastError
        {
            get;
            protected set;
        } = "";

        /// <summary>
        /// Reads and writes m_windowsAuthentication directly, so the property and the field always
        /// hold the same value.
        /// </summary>
        public bool UseWindowsAuthentication
        {
            get { return m_windowsAuthentication; }
            set { m_windowsAuthentication = value; }
        }

        protected System.IO.DirectoryInfo getLoggingDirectory()
        {
            // An empty m_dataRoot gives the relative path "log".
            return getOrCreateDirectory(System.IO.Path.Combine(m_dataRoot, "log"), "Could not get Log directory: ");
        }

        protected System.IO.DirectoryInfo getMiscDataDirectory()
        {
            return getOrCreateDirectory(System.IO.Path.Combine(m_dataRoot, "miscData"), "Could not get miscData directory: ");
        }

        protected System.IO.DirectoryInfo getOrCreateDirectory(string path, string errorText)
        {
            // Make sure the path exists
            try
            {
                System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(path);
                if (!di.Exists)
                {
                    di.Create();
                }
                return di;
            }
            catch (Exception e)
            {
                // For example, a failure on "data/log" sets "Could not get Log directory: data/log
                // " followed by the exception message.
                LastError = errorText + path + " " + e.Message.ToString();
                OutputLog.PROCESS_EXCEPTION(LastError, e, false);
                return null;
            }
        }
    }
}
