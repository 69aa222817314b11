/*
 * Holds the trace text and policy variable names for one endpoint, and builds the delimited header
 * row for trace output: the fixed base columns followed by any variable columns.
 */
using System.Collections.Generic;
using System.Text;


namespace ApiUseInfo
{
  public class Layer7TraceRecorder
  {
    /// <summary>
    /// Copies the static delimiter when the object is created. Changing TraceRecordDelimiter later
    /// does not change DM on existing recorders.
    /// </summary>
    public char DM = TraceRecordDelimiter;
    public string TraceInfo = string.Empty;
    public List<string> PolicyVariables = new List<string>();

    public static char TraceRecordDelimiter { get; set; } = ';';
    private static List<string> c_baseHeader = new List<string>()
    {
      "Service Domain",
      "Intermediary",
      "Endpoint Name",
      "ID",
      "Policy Mgr Path",
      "Enabled",
      "SOAP",
      "Version",
      "PolicyVersion",
      "Protected Endpoint",
      "Resolution Path",
      "Access Rule",
    };

    public Layer7TraceRecorder()
    {
    }

    public Layer7TraceRecorder(List<string> varNames)
    {
      PolicyVariables.AddRange(varNames);
    }

    /// <summary>
    /// Uses the static delimiter, not an instance's DM. Each variable name becomes an extra column;
    /// for example, varNames ["x"] ends the row with "Access Rule;x".
    /// </summary>
    public static string GetLayer7PolicyTraceHeader(List<string> varNames = null)
    {
      StringBuilder sb = new StringBuilder();
      for (int i = 0; i < c_baseHeader.Count - 1; i++)
      {
        sb.Append(c_baseHeader[i] + TraceRecordDelimiter);
      }
      sb.Append(c_baseHeader[c_baseHeader.Count - 1]);
      if (varNames != null)
      {
        foreach (string var in varNames)
        {
          sb.Append(TraceRecordDelimiter + var);
        }
      }
      return sb.ToString();
    }
  }
}
