using FrontHost;
using Resto.Front.Api.ECRXConnectGE.Properties;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ECRXConnectGE.Tests;

/// <summary>
/// Loads the plug-in in the stand-in host, as the host does, with the terminal settings of a test.
/// </summary>
public abstract class PluginTest : IDisposable
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), $"ecrx-tests-{Environment.ProcessId}");

    protected readonly Queue<string> Keyboard = new();
    protected readonly PluginHost Host;

    protected PluginTest()
    {
        Set("CompanyName", "Test Cafe");
        Set("BankName", "Test Bank");
        Set("Server", "127.0.0.1");
        Set("UseMultipleTerminals", false);
        Host = new PluginHost(Root, () => Keyboard.Count > 0 ? Keyboard.Dequeue() : null, _ => { });
    }

    protected static void Set(string name, object value) => Settings.Default[name] = value;

    protected void Load() => Host.Load(typeof(Resto.Front.Api.ECRXConnectGE.ECRXConnectGE).Assembly);

    public void Dispose()
    {
        Host.Dispose();
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = null;
    }
}
