using Quanedex.Global;

namespace Quanedex.Common
{
  /// <summary>
  /// Contains methods for checking the current mode of the office application (Lohnabzug).
  /// </summary>
  public static class DApplicationModeInfo
  {
    /// <summary>
    /// Gets if the application should be used in test mode.
    /// This is either the case if we are not using a real customer's data (<see cref="OfficeEnvironment.Test">OfficeEnvironment.Test</see>),
    /// or if the real customer's data has previously been copied to the test database (<see cref="DConfiguration.SysSendTestData">DConfiguration.SysSendTestData</see>).
    /// </summary>
    public static bool IsTest => DConfiguration.SysEnvironment == OfficeEnvironment.Test || DConfiguration.SysSendTestData;

    /// <summary>
    /// Gets whether the <see cref="OfficeEnvironment">environment</see> of the application is currently set to
    /// <see cref="OfficeEnvironment.Development">development</see>.
    /// </summary>
    public static bool IsDevelopment => DConfiguration.SysEnvironment == OfficeEnvironment.Development;

    /// <summary>
    /// Gets whether the application is allowed to make communication attempts in the background.
    /// </summary>
    public static bool IsBackgroundCommunicationAllowed => DConfiguration.OfficeAllowBackgroundCommunication;

    /// <summary>
    /// Gets whether the application is allowed to acknowledge transmitted data.
    /// </summary>
    public static bool IsAcknowledgeAllowed
    {
      get
      {
        // Acknowledging is a kind of background communication, so it is never allowed when that is
        // switched off.
        if (!DConfiguration.OfficeAllowBackgroundCommunication) 
          return false;

        // In development an extra opt-in is needed, so a debug run does not acknowledge data
        // unless explicitly configured.
        if (IsDevelopment && !DConfiguration.OfficeAllowAcknowledgeWhileDebugging)
          return false;

        return true;
      }
    }
  }
  
}
