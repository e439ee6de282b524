/*
 * Checks the procedure filters that ITransferProcedureFilterFactory builds from settings. Each
 * test writes an Oluemp ProcedureFilters section, builds a filter by section name and asks whether
 * a pair of transfer method and procedure is enabled.
 */
using Backend.Tests.Settings;
using Eve.Uebertragung.Filters;
using Microsoft.Extensions.DependencyInjection;
using Quanedex.Common;
using Quanedex.Entities;
using Xunit;

namespace Backend.Tests.Uebertragung;

public class UebertragungFilterTests
{
    /// <summary>
    /// The settings folder is removed when this method returns, before the caller queries the
    /// filter. The assertions therefore rely on Create reading the section at creation. A null name
    /// behaves as the Send section here.
    /// </summary>
    private static ITransferProcedureFilter Filter(string section, string name = null)
    {
        using var folders = new SettingsFolders("{\"Oluemp\":{\"ProcedureFilters\":" + section + "}}");
        return DSystem.ServiceProvider.GetRequiredService<ITransferProcedureFilterFactory>().Create(name);
    }

    [Fact]
    public void ProcedureFilter_IncludeListAllowsOnlyItsProcedures_AndAcknowledgeHasItsOwnSection()
    {
        // DEUEV is only in Include, HinweiseE617 is in both lists and DSAG is in neither. The
        // expected results show Exclude overriding Include, and an Include list shutting out every
        // procedure it omits.
        const string section = "{\"Send\":{\"Include\":\"DEUEV,HinweiseE617\",\"Exclude\":\"HinweiseE617\"},\"Acknowledge\":{\"Include\":\"none\"}}";
        var send = Filter(section);
        Assert.True(send.IsEnabled(EveUebertragungsVerfahren.Gkv, EveMeldeDatenVerfahrensKuerzel.DEUEV));
        Assert.False(send.IsEnabled(EveUebertragungsVerfahren.EUBP, EveMeldeDatenVerfahrensKuerzel.HinweiseE617));
        Assert.False(send.IsEnabled(EveUebertragungsVerfahren.Gkv, EveMeldeDatenVerfahrensKuerzel.DSAG));

        var acknowledge = Filter(section, "Acknowledge");
        Assert.False(acknowledge.IsEnabled(EveUebertragungsVerfahren.Gkv, EveMeldeDatenVerfahrensKuerzel.DEUEV));
    }

    [Fact]
    public void ProcedureFilter_WithoutSettingsAllowsEverything()
    {
        // An empty section means no lists at all, and then any pair is enabled.
        var filter = Filter("{}");
        Assert.True(filter.IsEnabled(EveUebertragungsVerfahren.Dsrv, EveMeldeDatenVerfahrensKuerzel.DSAG));
    }
}
