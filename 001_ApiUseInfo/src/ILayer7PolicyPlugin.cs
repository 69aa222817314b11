using System.Collections.Generic;
using System.Xml;

namespace ApiUseInfo
{
  /// <summary>
  /// ILayer7PolicyPlugin is an interface that can be used to create a DLL
  /// to support new policy decoding logic in Win-Park. Normally you would
  /// use this interface to create a plugin that checks predefined variables
  /// in the policy DOM, or invokes some other policy analysis- or decoding service.
  ///
  /// The Win-Park software will updated on a regular basis, and new versions
  /// will not necessarily be able to use the same interface. You therefore need
  /// to check with the current iteration of this code file, and make sure that
  /// the ILayer7PolicyPlugin interface in your compiled DLL is binary compatible
  /// with the interface the time Win-Park loads the module.
  ///
  /// The general use case is that calls are made in the following sequence to the plugin:
  ///
  /// - InitializeLayer7Plugin
  /// - GetPresetAlgorithms
  /// - SetGatewayAddresses
  /// - ProcessLayer7Policy or ProcessLayer7PolicyTest
  /// - GetCustomRestrictionTypeNames
  /// </summary>
  public interface ILayer7PolicyPlugin
  {
    /// <summary>
    /// Gets the preset algorithms - this can be either a predefined set of rules
    /// or the management algorithms related to the current API Gateway.
    /// The way the preset algorithms are defined is by creating
    /// AccessAlgorithm instances (ApiUseInfo.AccessAlgorithm), and then
    /// populate that class with collections of AccessAssertion instances.
    /// The AccessAssertion class is a general access verification mechanism
    /// that allows you to verify restrictions concerning the source IP of a
    /// consuming transaction, IP ranges and certificates, combined with
    /// and/or logic.
    /// </summary>
    /// <returns>An array of preset algorithms, that have been fetched from the API Gateway or a similar resource.</returns>
    AccessAlgorithm[] GetPresetAlgorithms();

    /// <summary>
    /// Returns a dictionary of ApiUseInfo.RestrictionType values and their corresponding
    /// textual description, for the custom restriction types supported by the plugin.
    /// </summary>
    /// <returns></returns>
    Dictionary<RestrictionType, string> GetCustomRestrictionTypeNames();
    

    /// <summary>
    /// Information provided to the plugin about the gateway that it will analyze content from. The gateway name
    /// is provided, and a list of available addresses that a policy can use for routing, verification and
    /// outbound connections.
    /// </summary>
    /// <param name="gatewayName">The name of the gateway that is analysed</param>
    /// <param name="gatewayAddresses">A list of IP addresses, that a policy will resolve to when performing address comparison.</param>
    /// <returns>Returns true if the information provided was accepted.</returns>
    bool SetGatewayAddresses(string gatewayName, List<string> gatewayAddresses);

    /// <summary>
    /// Initializes the plugin.
    /// </summary>
    /// <param name="excludedKeysFile">An optional file name.</param>
    /// <param name="infoPlugin">An out parameter, the intended use is to hold success or error message.</param>
    /// <returns></returns>
    bool InitializeLayer7Plugin(string excludedKeysFile, out string infoPlugin);

    /// <summary>
    /// Evaluates the policy present in the DOM representation, XmlDocument doc,
    /// and returns the resulting EndpointAccessInfo instance.
    ///
    /// If the plugin code doesn't support the particular endpoint name, ID or
    /// the particular policy set, the errorStack-parameter can be populated, and
    /// null is returned.
    /// </summary>
    /// <param name="endpointName">The name of the Layer7 endpoint that is to be analysed.</param>
    /// <param name="endpointId">The Id of the endpoint as well, if multiple endpoints with the same name are found.</param>
    /// <param name="doc">A DOM representation of XML source code present in the Layer7 Policy</param>
    /// <param name="traceRecorder">The trace recorder for diagnosing findings in the policy</param>
    /// <param name="errorStack">Gives back error message, if the call to ProcessLayer7Policy can't be performed for some reason.</param>
    /// <returns></returns>
    EndpointAccessInfo ProcessLayer7Policy(string endpointName, string endpointId, XmlDocument doc, Layer7TraceRecorder traceRecorder, out List<string> errorStack);

    /// <summary>
    /// Evaluates a stored policy in the same way as ProcessLayer7Policy, for testing purposes.
    /// </summary>
    /// <param name="endpointName">The name of the Layer7 endpoint that is to be analysed.</param>
    /// <param name="endpointId">The Id of the endpoint as well, if multiple endpoints with the same name are found.</param>
    /// <param name="doc">A DOM representation of XML source code present in the Layer7 Policy</param>
    /// <param name="traceRecorder">The trace recorder for diagnosing findings in the policy</param>
    /// <param name="errorStack">Gives back error message, if the call can't be performed for some reason.</param>
    /// <returns></returns>
    EndpointAccessInfo ProcessLayer7PolicyTest(string endpointName, string endpointId, XmlDocument doc, Layer7TraceRecorder traceRecorder, out List<string> errorStack);

    /// <summary>
    /// This optional call implements some modal (blocking) user interface that allows the administrator to explore and affect
    /// how the plugin works.
    /// </summary>
    void OpenLayer7PluginUI();
    
    /// <summary>
    /// Returns the variables for which the plugin performs configurable string replacements.
    /// The user is asked to enter a value for each of them.
    /// </summary>
    /// <returns>
    /// A List of strings that the plugin is interested in performing configurable string replacements for.
    /// </returns>
    List<string> SignificantVariables();

  }
}
