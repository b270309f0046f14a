/*
 * Drives the plugin through a test host against fake terminals and checks slips, stored documents,
 * the commands each terminal received and its balance. PaymentTests shares one terminal, started
 * with 100, which the constructor puts on the Port setting before loading the plugin.
 * PaymentFailureTests starts its own terminal or listener in each test. Balances count hundredths:
 * a start of 100 reads as 10000, so paying 12.50 leaves 8750.
 */
using FrontHost;
using Resto.Front.Api.ECRXConnectGE.Model;
using Resto.Front.Api.Exceptions;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace ECRXConnectGE.Tests;

public class PaymentTests : PluginTest
{
    private readonly EcrxTerminal.Terminal _terminal;
    private readonly int _port;

    public PaymentTests()
    {
        // With a start of 100 every test here begins from a balance of 10000.
        _terminal = StartTerminal(100, out _port);
        Set("Port", _port);
        Load();
    }

    [Fact]
    public void Pay_Approved_PrintsSlipAndSavesTheDocumentClosed()
    {
        // The rollback data of the returned payment gives the operation and document numbers that
        // the assertions below look for.
        var payment = Host.Pay(12.50m);

        var result = payment.Context.GetRollbackData<EventProperties>();
        Assert.Contains("Amount: 12.50", Assert.Single(Host.Slips));
        Assert.Equal((result.operationID, true), LastDocument());
        // The slip alone does not prove the close: the terminal must also have received CLOSEDOC
        // for this document number.
        Assert.Contains(_terminal.Commands, c => c.StartsWith("CLOSEDOC") && c.Contains(result.documentNr));
        Assert.Equal(8750, _terminal.Balance);
    }

    [Fact]
    public void PaySilently_OnlyWithSilentPayInTheCustomData()
    {
        // Without SilentPay in the custom data a silent payment returns null and sends no command
        // at all.
        Assert.Null(Host.Pay(5, customData: null, silently: true));
        Assert.Empty(_terminal.Commands);

        Assert.NotNull(Host.Pay(5, customData: """{"SilentPay":true}""", silently: true));
        // 10000 - 500 = 9500, so the silent payment was charged.
        Assert.Equal(9500, _terminal.Balance);
    }

    [Fact]
    public void RefundAndCancel_VoidTheOriginalOperationOnce()
    {
        var refunded = Host.Pay(10);
        var cancelled = Host.Pay(20);

        Host.Refund(refunded);
        Host.Cancel(cancelled);

        // 10000 - 1000 - 2000 + 1000 + 2000 = 10000: both refund and cancel returned their
        // amounts.
        Assert.Equal(10000, _terminal.Balance);
        Assert.Equal(2, Host.Slips.Count(slip => slip.StartsWith("VOID")));
        // A second refund of the same payment fails with the terminal's own text instead of
        // voiding it twice.
        var again = Assert.Throws<PaymentActionFailedException>(() => Host.Refund(refunded));
        Assert.Equal("Operation not found or already voided", again.Message);
    }

    [Fact]
    public async Task Refund_AfterAStatusNobodyRead_TakesItsOwnResult()
    {
        var paid = Host.Pay(10);
        // Posts a VOID for an unknown operation straight to the terminal, leaving a result the
        // plugin never asked for; the refund below must still end with its own VOID slip.
        using (var client = new HttpClient())
            (await client.PostAsync($"http://127.0.0.1:{_port}/v1/executeposcmd", new StringContent("""{"command":"VOID","properties":{"originalOperationId":"unknown"}}"""))).EnsureSuccessStatusCode();

        Host.Refund(paid);

        Assert.StartsWith("VOID", Host.Slips.Last());
    }

    [Fact]
    public void Refund_WithoutRollbackData_VoidsTheOperationOfTheCustomData()
    {
        var paid = Host.Pay(10);
        var operationId = paid.Context.GetRollbackData<EventProperties>().operationID;

        // The copy keeps the payment but swaps its context for custom data that holds only the
        // OperationID, so the refund must take the operation from there.
        Host.Refund(paid with { Context = new PaymentDataContext($$"""{"OperationID":"{{operationId}}"}""") });

        Assert.Equal(10000, _terminal.Balance);
    }

    [Fact]
    public void Pay_WithMultipleTerminals_GoesToTheTerminalOfThePaymentType()
    {
        var visa = StartTerminal(50, out var visaPort);
        // Only "Visa" is mapped to the second terminal, which started at 5000.
        UseMultipleTerminals(("Visa", visaPort));

        Host.Pay(3, "Visa");
        Host.Pay(4, "Cash card");

        Assert.Equal(4700, visa.Balance);
        // Visa 5000 - 300 = 4700; "Cash card" has no mapping and went to the terminal on the Port
        // setting, 10000 - 400 = 9600.
        Assert.Equal(9600, _terminal.Balance);
    }
}

public class PaymentFailureTests : PluginTest
{
    [Fact]
    public void Pay_Declined_FailsWithTheTerminalTextAndSavesTheDocumentOpen()
    {
        // A start of 1 is 100 hundredths, less than the 1250 charged below, so the terminal
        // declines.
        var terminal = StartTerminal(1, out var port);
        Set("Port", port);
        Load();

        var failure = Assert.Throws<PaymentActionFailedException>(() => Host.Pay(12.50m));

        Assert.Equal("Insufficient funds", failure.Message);
        Assert.False(LastDocument().Value.IsClosed);
        // The declined payment leaves the balance untouched at 100.
        Assert.Equal(100, terminal.Balance);
    }

    [Fact]
    public void Pay_TerminalUnreachable_FailsWithTheErrorTextAndSavesNothing()
    {
        // Disposing at once leaves a free port that nobody listens on.
        StartTerminal(1, out var port).Dispose();
        Set("Port", port);
        Load();
        var before = LastDocument();

        var failure = Assert.Throws<PaymentActionFailedException>(() => Host.Pay(1));

        Assert.Equal("Error: the terminal did not answer", failure.Message);
        // The failed call stored no document: the last one is the same as before.
        Assert.Equal(before, LastDocument());
    }

    [Fact]
    public async Task TerminalFailingItsEventRequests_PaymentRefundAndReportFinish()
    {
        // Frees a port for a listener that accepts only openpos, returning a token, and answers
        // 500 to every other request.
        StartTerminal(10, out var port).Dispose();
        using var failing = new HttpListener();
        failing.Prefixes.Add($"http://127.0.0.1:{port}/");
        failing.Start();
        _ = Task.Run(() =>
        {
            while (true)
            {
                var context = failing.GetContext();
                var openpos = context.Request.Url.AbsolutePath.EndsWith("openpos");
                context.Response.StatusCode = openpos ? 200 : 500;
                if (openpos) context.Response.OutputStream.Write("""{"accessToken":"token"}"""u8);
                context.Response.Close();
            }
        });
        // A working terminal takes the first payment so that there is an operation to refund
        // later.
        StartTerminal(10, out var working);
        Set("Port", working);
        Load();
        var paid = Host.Pay(1);
        Set("Port", port);
        // The short wait keeps each failing call brief.
        Set("WaitingTimeInSeconds", 1);

        // The 60 second limit turns a hang in payment, refund or the X Report into a failed test.
        await Task.Run(() =>
        {
            Assert.Equal("Error: the terminal did not answer", Assert.Throws<PaymentActionFailedException>(() => Host.Pay(1)).Message);
            Assert.Equal("Error: the terminal did not answer", Assert.Throws<PaymentActionFailedException>(() => Host.Refund(paid)).Message);
            Host.PressButton(Host.Buttons.FindIndex(b => b.Caption.EndsWith("X Report")));
        }).WaitAsync(TimeSpan.FromSeconds(60));
    }

    [Fact]
    public void Refund_WithoutAnOperationId_Fails()
    {
        StartTerminal(1, out var port);
        Set("Port", port);
        Load();
        var paid = Host.Pay(1);

        // "{}" holds no OperationID and the context carries no rollback data.
        var failure = Assert.Throws<PaymentActionFailedException>(() => Host.Refund(paid with { Context = new PaymentDataContext("{}") }));

        Assert.Equal("It is not possible to make a refund without a transaction id", failure.Message);
    }
}
