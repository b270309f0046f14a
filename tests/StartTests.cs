/*
 * Checks plugin start, a failed start, culture changes and unload through the test host. A good
 * start adds four buttons, one payment system and a .sdf database; a start with an empty BankName
 * logs the failure and leaves no buttons or payment system. After unload, a culture change must no
 * longer reach the plugin.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace ECRXConnectGE.Tests;

public class StartTests : PluginTest
{
    [Fact]
    public void Start_AddsButtonsAndPaymentSystemAndCreatesTheDatabase()
    {
        Load();

        Assert.Contains("[ECRXConnectGE] Plugin started successfully ECRXConnectGE", Host.Messages);
        Assert.Equal(4, Host.Buttons.Count);
        Assert.Equal("ECRXConnectGE", Assert.Single(Host.PaymentSystems).PaymentSystemKey);
        // Exactly one .sdf file exists anywhere under the data storage directory.
        Assert.Single(Directory.GetFiles(Host.GetDataStorageDirectoryPath(), "*.sdf", SearchOption.AllDirectories));
    }

    [Fact]
    public void Start_WithoutBankName_FailsAndShutsThePluginDown()
    {
        Set("BankName", "");

        Load();

        Assert.Contains("[ECRXConnectGE] error: Plugin failed to start ECRXConnectGE", Host.Messages);
        Assert.False(Host.IsLoaded);
        Assert.Empty(Host.Buttons);
        Assert.Empty(Host.PaymentSystems);
    }

    [Fact]
    public void CultureChange_SetsProcessAndThreadCultures()
    {
        Load();

        // Both the current and the default thread cultures must follow the change.
        Host.ChangeCulture(new CultureInfo("ka-GE"), new CultureInfo("en-GB"));

        Assert.Equal("ka-GE", CultureInfo.CurrentCulture.Name);
        Assert.Equal("en-GB", CultureInfo.CurrentUICulture.Name);
        Assert.Equal("ka-GE", CultureInfo.DefaultThreadCurrentCulture.Name);
        Assert.Equal("en-GB", CultureInfo.DefaultThreadCurrentUICulture.Name);
    }

    [Fact]
    public void Unload_ReleasesButtonsPaymentSystemAndSubscriptions()
    {
        Load();
        // Setting a known culture first makes any change by a leftover subscription visible.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        Host.Unload();
        Host.ChangeCulture(new CultureInfo("ka-GE"), new CultureInfo("ka-GE"));

        Assert.False(Host.IsLoaded);
        Assert.Empty(Host.Buttons);
        Assert.Empty(Host.PaymentSystems);
        // The culture stayed invariant, so the plugin no longer handles culture changes after
        // unload.
        Assert.Equal(CultureInfo.InvariantCulture, CultureInfo.CurrentCulture);
    }
}
