/*
 * Checks the mode flags that come from the start arguments and the settings. Each test runs in new
 * settings folders, so a flag set in one test does not carry into the next.
 */
using Quanedex.Common;
using Xunit;

namespace Backend.Tests.Settings;

public class ApplicationModeTests
{
    [Fact]
    public void Production_CommunicatesInTheBackground()
    {
        using var folders = new SettingsFolders();

        Assert.False(DApplicationModeInfo.IsTest);
        Assert.False(DApplicationModeInfo.IsDevelopment);
        Assert.True(DApplicationModeInfo.IsBackgroundCommunicationAllowed);
        Assert.True(DApplicationModeInfo.IsAcknowledgeAllowed);

        DConfiguration.SysSendTestData = true;
        Assert.True(DApplicationModeInfo.IsTest);
    }

    [Fact]
    public void Development_AcknowledgesOnlyWhenAllowed()
    {
        // The start argument /environment:Development selects development mode, where background
        // communication stays off until its own setting is switched on.
        using var folders = new SettingsFolders("{}", "/environment:Development");
        Assert.True(DApplicationModeInfo.IsDevelopment);
        Assert.False(DApplicationModeInfo.IsBackgroundCommunicationAllowed);

        DConfiguration.OfficeAllowBackgroundCommunication = true;
        Assert.True(DApplicationModeInfo.IsBackgroundCommunicationAllowed);
        // Acknowledging has its own setting in development, and allowing background communication
        // does not switch it on.
        Assert.False(DApplicationModeInfo.IsAcknowledgeAllowed);

        DConfiguration.OfficeAllowAcknowledgeWhileDebugging = true;
        Assert.True(DApplicationModeInfo.IsAcknowledgeAllowed);
    }
}
