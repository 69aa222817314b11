// Stand-in for the outside Layer7 policy plug-in that 006_PluginHandler loads with MEF.
// It reads a plain Layer7-style policy XML (remote IP ranges, a client certificate user,
// the HTTP routing) into an EndpointAccessInfo; there is no UI and no gateway connection.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Xml;
using ApiUseInfo;

namespace Layer7PolicyPlugin
{
    [Export(typeof(ILayer7PolicyPlugin))]
    public class PolicyPlugin : ILayer7PolicyPlugin
    {
        // Preset 0: open, 1: any listed caller, 2: a listed address (or range) with a listed certificate.
        private const int OpenIdx = 0, AnyListedIdx = 1, AddressAndCertIdx = 2;
        private const string BackendHostVariable = "backend.host";

        private string m_gatewayName = "";
        private List<string> m_gatewayAddresses = new List<string>();

        public AccessAlgorithm[] GetPresetAlgorithms()
        {
            AccessAlgorithm open = new AccessAlgorithm();
            open.AddAssertion(AccessAssertion.NewMatchingCondition(MatchingCode.OPEN));

            AccessAlgorithm anyListed = new AccessAlgorithm();
            anyListed.AddAssertion(addressOrRange());
            anyListed.AddAssertion(AccessAssertion.NewMatchingCondition(MatchingCode.CERT));

            AccessAssertion both = AccessAssertion.NewAllMatching();
            both.AddAssertion(addressOrRange());
            both.AddAssertion(AccessAssertion.NewMatchingCondition(MatchingCode.CERT));
            AccessAlgorithm addressAndCert = new AccessAlgorithm();
            addressAndCert.AddAssertion(both);

            return new AccessAlgorithm[] { open, anyListed, addressAndCert };
        }

        private static AccessAssertion addressOrRange()
        {
            AccessAssertion any = AccessAssertion.NewAnyMatching();
            any.AddAssertion(AccessAssertion.NewMatchingCondition(MatchingCode.IP_ADDR));
            any.AddAssertion(AccessAssertion.NewMatchingCondition(MatchingCode.RANGE));
            return any;
        }

        public Dictionary<RestrictionType, string> GetCustomRestrictionTypeNames()
        {
            return new Dictionary<RestrictionType, string>()
            {
                {RestrictionType.CustomKey0, "Header key"},
                {RestrictionType.CustomKey1, "Basic auth user"},
                {RestrictionType.CustomKey2, "OAuth scope"}
            };
        }

        public bool SetGatewayAddresses(string gatewayName, List<string> gatewayAddresses)
        {
            if (gatewayAddresses == null) return false;
            m_gatewayName = gatewayName;
            m_gatewayAddresses = new List<string>(gatewayAddresses);
            return true;
        }

        public bool InitializeLayer7Plugin(string excludedKeysFile, out string infoPlugin)
        {
            infoPlugin = "Layer7 policy plug-in stand-in initialized";
            return true;
        }

        public EndpointAccessInfo ProcessLayer7Policy(string endpointName, string endpointId, XmlDocument doc, Layer7TraceRecorder traceRecorder, out List<string> errorStack)
        {
            errorStack = new List<string>();
            if (doc == null || doc.DocumentElement == null || doc.DocumentElement.LocalName != "Policy")
            {
                errorStack.Add("Endpoint " + endpointName + " (" + endpointId + "): no Layer7 policy document");
                return null;
            }

            EndpointAccessInfo info = new EndpointAccessInfo();
            List<string> routings = new List<string>();
            foreach (XmlElement element in doc.GetElementsByTagName("*"))
            {
                switch (element.LocalName)
                {
                    case "RemoteIpAddressRange":
                        string startIp = childValue(element, "StartIp", "stringValue");
                        string mask = childValue(element, "NetworkMask", "intValue") ?? "32";
                        if (string.IsNullOrEmpty(startIp))
                            info.Warnings.Add("RemoteIpAddressRange without StartIp");
                        else if (mask == "32")
                            info.IpList.Add(new IpRestriction() { IpNumber = startIp });
                        else
                            info.IpRangeList.Add(new IpRangeRestriction() { IpRange = startIp + "/" + mask });
                        break;
                    case "SpecificUser":
                        // The client certificate's subject is the user login.
                        string subject = childValue(element, "UserLogin", "stringValue");
                        if (!string.IsNullOrEmpty(subject))
                            info.CertKeyList.Add(new AccessRestriction(RestrictionType.Certificate) { Key = subject });
                        break;
                    case "HttpRoutingAssertion":
                        string url = childValue(element, "ProtectedServiceUrl", "stringValue");
                        if (string.IsNullOrEmpty(url)) break;
                        routings.Add(url);
                        if (url.Contains("${" + BackendHostVariable + "}"))
                            info.Warnings.Add("Routing depends on variable " + BackendHostVariable);
                        break;
                }
            }
            if (routings.Count > 0) info.InferredProtectedEndpoint = routings[0];
            if (routings.Count > 1) info.MultipleHttpRoutings = routings;

            bool hasAddress = info.IpList.Count > 0 || info.IpRangeList.Count > 0;
            info.HasRestrictions = hasAddress || info.CertKeyList.Count > 0;
            info.IsOpen = !info.HasRestrictions;
            info.AccessAlgorithmIdx = info.IsOpen ? OpenIdx : (hasAddress && info.CertKeyList.Count > 0 ? AddressAndCertIdx : AnyListedIdx);

            if (traceRecorder != null)
            {
                char dm = traceRecorder.DM;
                traceRecorder.TraceInfo = endpointName + dm + endpointId + dm + info.InferredProtectedEndpoint + dm + info.AccessAlgorithmIdx;
            }
            return info;
        }

        public EndpointAccessInfo ProcessLayer7PolicyTest(string endpointName, string endpointId, XmlDocument doc, Layer7TraceRecorder traceRecorder, out List<string> errorStack)
        {
            return ProcessLayer7Policy(endpointName, endpointId, doc, traceRecorder, out errorStack);
        }

        public void OpenLayer7PluginUI()
        {
            // No UI in the stand-in.
        }

        public List<string> SignificantVariables()
        {
            return new List<string>() { BackendHostVariable };
        }

        /// <summary>
        /// The attribute of the first child element with the given local name, or null.
        /// </summary>
        private static string childValue(XmlElement parent, string childName, string attribute)
        {
            foreach (XmlNode child in parent.ChildNodes)
            {
                if (child is XmlElement element && element.LocalName == childName && element.HasAttribute(attribute))
                    return element.GetAttribute(attribute);
            }
            return null;
        }
    }
}
