/*
 * Checks the plugin's report and document-closing buttons against a fake terminal started with 100
 * and set as the Port before each test loads the plugin. Press finds a button by caption,
 * RefundDocument leaves an open refund document on the terminal, and Closed looks for a CLOSEDOC
 * command naming a document. Several tests only pass if the plugin finds open documents in its
 * log, including archived log files.
 */
using FrontHost;
using Resto.Front.Api.Exceptions;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ECRXConnectGE.Tests;

public class ReportTests : PluginTest
{
    private readonly EcrxTerminal.Terminal _terminal;
    private readonly int _port;

    public ReportTests()
    {
        _terminal = StartTerminal(100, out _port);
        Set("Port", _port);
        Load();
    }

    /// <summary>
    /// Every button caption carries the prefix "ECRXConnectGE: ".
    /// </summary>
    private void Press(string caption) => Host.PressButton(Host.Buttons.FindIndex(b => b.Caption == "ECRXConnectGE: " + caption));

    /// <summary>
    /// The quotes make document "12" not match a command that names "123".
    /// </summary>
    private bool Closed(string documentNr) => _terminal.Commands.Any(c => c.StartsWith("CLOSEDOC") && c.Contains($"\"{documentNr}\""));

    /// <summary>
    /// Pays and refunds; the refund's document stays open on the terminal and is not stored.
    /// </summary>
    private (string OperationId, string DocumentNr) RefundDocument()
    {
        Host.Refund(Host.Pay(5));
        // The last slip is the refund's, and both numbers are read from its text.
        var slip = Regex.Match(Host.Slips.Last(), @"Operation: (\S+)\s+Document: (\S+)");
        return (slip.Groups[1].Value, slip.Groups[2].Value);
    }

    [Fact]
    public void XReport_PrintsTheTotalsOfEveryConfiguredTerminal()
    {
        StartTerminal(100, out var otherPort);
        UseMultipleTerminals(("Card", _port), ("Visa", otherPort));

        Press("X Report");

        // One TOTALS slip per configured terminal.
        Assert.Equal(2, Host.Slips.Count(slip => slip.StartsWith("TOTALS")));
    }

    [Fact]
    public void ZReport_PrintsTheDayReport()
    {
        Press("Z Report");

        Assert.StartsWith("DAY CLOSED", Assert.Single(Host.Slips));
    }

    [Fact]
    public void CafeSessionClosing_RunsTheZReport()
    {
        Host.CloseCafeSession();

        Assert.StartsWith("DAY CLOSED", Assert.Single(Host.Slips));
    }

    [Fact]
    public void ZReport_PrintingNothing_ClosesTheStoredDocuments()
    {
        var paid = Host.Pay(5);
        // Refunding an unknown operation fails; the document it leaves is the last one stored.
        Assert.Throws<PaymentActionFailedException>(() => Host.Refund(paid with { Context = new PaymentDataContext("""{"OperationID":"unknown"}""") }));
        var declined = LastDocument().Value.OperationId;

        Press("Z Report");
        // The first Z Report only sent CLOSEDOC for the stored document and printed no day report.
        Assert.DoesNotContain(Host.Slips, slip => slip.StartsWith("DAY CLOSED"));
        Assert.Contains(_terminal.Commands, c => c.StartsWith("CLOSEDOC") && c.Contains(declined));

        Press("Z Report");
        // The second press, after that close, prints the day report.
        Assert.Contains(Host.Slips, slip => slip.StartsWith("DAY CLOSED"));
    }

    [Fact]
    public void CloseDocumentsFromTheLogs_ClosesTheRefundDocument()
    {
        var refund = RefundDocument();

        Press("Close documents from the logs");

        Assert.True(Closed(refund.DocumentNr));
    }

    [Fact]
    public void CloseDocumentsFromTheLogs_ReadsArchivedLogs()
    {
        var refund = RefundDocument();
        var log = Path.Combine(Root, "Logs", "plugin-Resto.Front.Api.ECRXConnectGE.log");
        // Moves the log into a zip of the same name and empties the live file, so the refund
        // document is only in the archive.
        using (var archive = ZipFile.Open(Path.ChangeExtension(log, ".zip"), ZipArchiveMode.Create))
            archive.CreateEntryFromFile(log, Path.GetFileName(log));
        File.WriteAllText(log, "");

        Press("Close documents from the logs");

        Assert.True(Closed(refund.DocumentNr));
    }

    [Fact]
    public void CloseTypedDocument_ClosesIt()
    {
        var refund = RefundDocument();
        // The input format is "operation:document".
        Keyboard.Enqueue($"{refund.OperationId}:{refund.DocumentNr}");

        Press("Enter the document number and close it");

        Assert.True(Closed(refund.DocumentNr));
    }

    [Fact]
    public void CloseTypedDocument_EmptyOrOtherInput_ClosesNothing()
    {
        Keyboard.Enqueue("");
        Press("Enter the document number and close it");
        Keyboard.Enqueue("a:b:c");
        Press("Enter the document number and close it");

        // Neither empty input nor input with three parts sends any command to the terminal.
        Assert.Empty(_terminal.Commands);
    }
}
