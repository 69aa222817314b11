/*
 * Holds a host and an optional focused application; Analyze only writes a notice to the log.
 */
using ApiUseInfo;

namespace SelroRel
{
  public class DeploymentAnalyzer
  {
    private HostEntity m_hostEntity;
    private ApplEntity m_application;

    public DeploymentAnalyzer(HostEntity host, ApplEntity? focusedApp = null)
    {
      m_hostEntity = host;
      m_application = focusedApp;
    }

    public void Analyze()
    {
      OutputLog.LOG_NOTIFY("jupi");
    }
  }
}
