/*
 * Loads one ILayer7PolicyPlugin implementation from a directory through MEF composition and
 * exposes it through static wrapper methods. GetLayer7PolicyPlugin must succeed first, because it
 * fills the shared static field that every wrapper reads. Until then, most wrappers skip the
 * plugin call and return null, false or a status string, or fill the out parameter with a "not
 * loaded" message. LastError is shared static state and keeps only the most recent message.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using ApiUseInfo;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;

namespace PluginHandler
{
    public static class PluginHandler
    {
        /// <summary>
        /// Set only when an export is resolved successfully, so a failed later load leaves any
        /// previously loaded plugin in place.
        /// </summary>
        private static ILayer7PolicyPlugin c_layer7PolicyPlugin;

        public static string LastError { get; set; }

        public static bool GetLayer7PolicyPlugin(string path)
        {
            if (!Directory.Exists(path))
            {
                LastError = "Directory " + path + " does not exist!";
                return false;
            }
            // The catalog scans the assemblies in the given directory, and the container resolves
            // exports from them.
            var catalog = new AggregateCatalog();
            var directoryCatalog = new DirectoryCatalog(path);
            catalog.Catalogs.Add(directoryCatalog);
            CompositionContainer container = new CompositionContainer(catalog);
            try
            {
                // GetExportedValue throws unless exactly one matching export is found, so an empty
                // directory or two plugins both end up in the catch.
                c_layer7PolicyPlugin = container.GetExportedValue<ILayer7PolicyPlugin>();
            }
            catch(Exception e)
            {
                // The full exception text follows a CRLF so callers get the stack trace along with
                // the path.
                LastError = "Error loading Broadcom Layer7 Policy Plugin from: " + path + "\r\n" + e.ToString();
                return false;
            }
            return true;
        }
        public static Dictionary<RestrictionType, string> GetCustomRestrictionTypeNames()
        {
            if (c_layer7PolicyPlugin == null)
            {
                LastError = "Plugin not loaded";
                return null;
            }
            return c_layer7PolicyPlugin.GetCustomRestrictionTypeNames();
        }

        /// <summary>
        /// ProcessLayer7Policy and ProcessLayer7PolicyTest share the same guard, and the out
        /// errorStack is always assigned before returning.
        /// </summary>
        public static EndpointAccessInfo ProcessLayer7Policy(
            string endpointName, string endpointId,
            XmlDocument doc, Layer7TraceRecorder traceRecord,
            out List<string> errorStack)
        {
            if (c_layer7PolicyPlugin == null)
            {
                errorStack = new List<string> { "Plugin not loaded" };
                return null;
            }
            return c_layer7PolicyPlugin.ProcessLayer7Policy(endpointName, endpointId, doc, traceRecord, out errorStack);
        }

        public static EndpointAccessInfo ProcessLayer7PolicyTest(
            string endpointName, string endpointId,
            XmlDocument doc, Layer7TraceRecorder traceRecord,
            out List<string> errorStack)
        {
            if (c_layer7PolicyPlugin == null)
            {
                errorStack = new List<string> { "Plugin not loaded" };
                return null;
            }
            return c_layer7PolicyPlugin.ProcessLayer7PolicyTest(endpointName, endpointId, doc, traceRecord, out errorStack);
        }

        public static List<string> SignificantVariables()
        {
            if (c_layer7PolicyPlugin == null)
                return null;
            return c_layer7PolicyPlugin.SignificantVariables(); ;
        }
        public static bool SetGatewayAddresses(string gatewayName, List<string> gatewayAddresses)
        {
            if (c_layer7PolicyPlugin == null)
                return false;
            return c_layer7PolicyPlugin.SetGatewayAddresses(gatewayName, gatewayAddresses);
        }
        /// <summary>
        /// On failure, infoPlugin carries the reason, and on success it carries whatever the plugin
        /// reports.
        /// </summary>
        public static bool InitializePlugin(string excludedKeysFile, out string infoPlugin)
        {
            if (c_layer7PolicyPlugin == null)
            {
                infoPlugin = "Plugin not available";
                return false;
            }
            return c_layer7PolicyPlugin.InitializeLayer7Plugin(excludedKeysFile, out infoPlugin);
        }

        public static AccessAlgorithm[] GetPresetAlgorithms()
        {
            return c_layer7PolicyPlugin.GetPresetAlgorithms();
        }

        /// <summary>
        /// Returns "OK" once the call is forwarded, whatever the plugin's UI does next.
        /// </summary>
        public static string OpenLayer7PluginUI()
        {
            if (c_layer7PolicyPlugin == null)
            {
                return "Plugin not available";
            }
            c_layer7PolicyPlugin.OpenLayer7PluginUI();
            return "OK";
        }
    }

}
