/*
 * Test base class that writes terminal settings into the static Settings.Default, builds a plug-in
 * host over a per-process temp folder and loads the plug-in assembly into it. Because those
 * settings are static, the assembly attribute below runs tests one at a time. Terminals started by
 * a test are kept in a list, and Dispose closes them together with the host.
 */
using EcrxTerminal;
using FrontHost;
using Microsoft.Data.Sqlite;
using Resto.Front.Api.ECRXConnectGE.Properties;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ECRXConnectGE.Tests;

/// <summary>
/// Loads the plug-in in the stand-in host, as the host does, with the terminal settings of a test.
/// </summary>
public abstract class PluginTest : IDisposable
{
    protected static readonly string Root = Path.Combine(Path.GetTempPath(), $"ecrx-tests-{Environment.ProcessId}");

    /// <summary>
    /// Queued answers for the host's input callback, one dequeued per call; the callback returns
    /// null once the queue is empty.
    /// </summary>
    protected readonly Queue<string> Keyboard = new();
    protected readonly PluginHost Host;
    private readonly List<Terminal> _terminals = [];

    protected PluginTest()
    {
        Set("CompanyName", "Test Cafe");
        Set("BankName", "Test Bank");
        Set("Server", "127.0.0.1");
        Set("UseMultipleTerminals", false);
        Set("WaitingTimeInSeconds", 60);
        Host = new PluginHost(Root, () => Keyboard.Count > 0 ? Keyboard.Dequeue() : null, _ => { });
    }

    protected static void Set(string name, object value) => Settings.Default[name] = value;

    /// <summary>
    /// Routes each payment type to the terminal stand-in on its port.
    /// </summary>
    protected static void UseMultipleTerminals(params (string PaymentType, int Port)[] terminals)
    {
        StringCollection List(Func<(string, int Port), object> value)
        {
            var list = new StringCollection();
            list.AddRange(terminals.Select(t => $"{t.PaymentType}|{value(t)}").ToArray());
            return list;
        }
        Set("UseMultipleTerminals", true);
        Set("ServersMultiple", List(_ => "127.0.0.1"));
        Set("PortsMultiple", List(t => t.Port));
        Set("ApiVersionsMultiple", List(_ => 1));
        Set("CurrenciesMultiple", List(_ => 981));
        Set("LanguaresMultiple", List(_ => "EN"));
    }

    protected void Load() => Host.Load(typeof(Resto.Front.Api.ECRXConnectGE.ECRXConnectGE).Assembly);

    /// <summary>
    /// Starts a terminal stand-in on a free port of this machine.
    /// </summary>
    protected Terminal StartTerminal(decimal balance, out int port)
    {
        // Port 0 makes the system pick a free port; the listener is stopped right after, so the
        // Terminal can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var terminal = new Terminal(port, balance, _ => { });
        _terminals.Add(terminal);
        return terminal;
    }

    /// <summary>
    /// The operation id and closed flag of the document the plug-in stored last, if any.
    /// </summary>
    protected (string OperationId, bool IsClosed)? LastDocument()
    {
        // Uses the first .sdf file found anywhere under the storage folder; indexing throws if the
        // plug-in has not created one yet.
        var file = Directory.GetFiles(Host.GetDataStorageDirectoryPath(), "*.sdf", SearchOption.AllDirectories)[0];
        using var connection = new SqliteConnection($"Data Source={file}");
        connection.Open();
        using var reader = new SqliteCommand("SELECT OperationId, IsClosed FROM DocumentECRs ORDER BY Id DESC LIMIT 1", connection).ExecuteReader();
        // Null when the DocumentECRs table has no rows.
        return reader.Read() ? (reader.GetString(0), reader.GetBoolean(1)) : null;
    }

    public void Dispose()
    {
        Host.Dispose();
        _terminals.ForEach(terminal => terminal.Dispose());
        // Clears the default thread cultures, so a culture set during this test does not carry
        // into the next one.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = null;
    }
}
