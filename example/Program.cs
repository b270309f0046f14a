// The host's part: loads the plug-in through the stand-in host and runs one command a line.
using FrontHost;
using Resto.Front.Api.Exceptions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

// Console.ReadLine also serves as the host's keyboard, so when the plug-in asks for input, the
// next console line answers it and is not read as a command.
var host = new PluginHost(Path.Combine(AppContext.BaseDirectory, "host"), Console.ReadLine, Console.WriteLine);
// If the plug-in shuts itself down while it starts, it is disposed at once and IsLoaded stays
// false, so the loop below never runs.
host.Load(typeof(Resto.Front.Api.ECRXConnectGE.ECRXConnectGE).Assembly);
var payments = new List<Payment>();
string line;
while (host.IsLoaded && (line = Console.ReadLine()) != null)
{
    // Splitting into at most three words lets custom data keep its spaces: paysilent 5
    // {"SilentPay": true} gives paysilent, 5 and the whole JSON as the third word.
    var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    string Word(int i, string otherwise) => words.Length > i ? words[i] : otherwise;
    try
    {
        switch (Word(0, ""))
        {
            case "menu":
                for (var i = 0; i < host.Buttons.Count; i++) Console.WriteLine($"{i}: {host.Buttons[i].Caption}");
                break;
            case "pay":
                // The sum is parsed with the invariant culture, so 12.50 reads the same after a
                // culture command; a missing sum throws, and the catch below reports it.
                payments.Add(host.Pay(decimal.Parse(words[1], CultureInfo.InvariantCulture), Word(2, "Card")));
                Console.WriteLine($"paid, payment {payments.Count}");
                break;
            case "paysilent":
                var payment = host.Pay(decimal.Parse(words[1], CultureInfo.InvariantCulture), customData: Word(2, null), silently: true);
                if (payment != null) payments.Add(payment);
                Console.WriteLine(payment == null ? "the plug-in cannot pay silently" : $"paid silently, payment {payments.Count}");
                break;
            case "refund":
                // n counts from 1 and defaults to the latest payment; with two payments, refund
                // alone picks payments[1], and with none the index is -1, so the error is printed.
                host.Refund(payments[int.Parse(Word(1, $"{payments.Count}")) - 1]);
                Console.WriteLine("refunded");
                break;
            case "cancel":
                host.Cancel(payments[int.Parse(Word(1, $"{payments.Count}")) - 1]);
                Console.WriteLine("cancelled");
                break;
            case "press":
                host.PressButton(int.Parse(words[1]));
                break;
            case "closesession":
                host.CloseCafeSession();
                break;
            case "culture":
                host.ChangeCulture(new CultureInfo(words[1]), new CultureInfo(Word(2, words[1])));
                // ChangeCulture only raises the event, so these names show what the plug-in's
                // handler did to the thread cultures.
                Console.WriteLine($"culture {CultureInfo.CurrentCulture.Name}, ui culture {CultureInfo.CurrentUICulture.Name}");
                break;
            case "quit":
                host.Unload();
                break;
            default:
                Console.WriteLine("commands: pay <sum> [payment type], paysilent <sum> [custom data as JSON], refund [n], cancel [n], menu, press <n>, closesession, culture <name> [ui name], quit");
                break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine(ex is PaymentActionFailedException ? $"payment failed: {ex.Message}" : $"error: {ex.Message}");
    }
}
// Entries leave these lists only when the plug-in disposes the handles it got when adding them, so
// nonzero counts show registrations it kept.
Console.WriteLine($"plug-in unloaded: {host.Buttons.Count} buttons, {host.PaymentSystems.Count} payment systems");
