// Stand-in for the ECRX card terminal, a device that cannot be had here: its local HTTP API on
// 127.0.0.1, with a card of a given balance, operations, documents and the day's reports.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace EcrxTerminal;

public sealed class Terminal : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentQueue<object> _events = new();
    private readonly List<Operation> _operations = [];
    private readonly Action<string> _show;
    private int _day = 1;

    /// <summary>
    /// The card's balance in minor units.
    /// </summary>
    public long Balance { get; private set; }

    /// <summary>
    /// Every command received, with its properties.
    /// </summary>
    public ConcurrentQueue<string> Commands { get; } = new();

    public Terminal(int port, decimal balance, Action<string> show)
    {
        Balance = (long)(balance * 100);
        _show = show;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add($"http://localhost:{port}/");
        _listener.Start();
        Task.Run(Serve);
    }

    public void Dispose() => _listener.Close();

    private void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = _listener.GetContext(); }
            catch (Exception) { return; }
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            var route = context.Request.Url.AbsolutePath.Split('/').Last();
            var answer = route switch
            {
                "openpos" => new { accessToken = Guid.NewGuid().ToString("N") },
                "closepos" => new { },
                "getevent" => _events.TryDequeue(out var next) ? next : new { eventName = "" },
                "executeposcmd" => Execute(JsonNode.Parse(body)),
                _ => null
            };
            context.Response.StatusCode = answer == null ? 404 : 200;
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer)));
            context.Response.Close();
        }
    }

    private object Execute(JsonNode request)
    {
        var command = (string)request["command"];
        var properties = request["properties"];
        Commands.Enqueue($"{command} {properties?.ToJsonString()}");
        _show($"{command} {properties?.ToJsonString()}");
        switch (command)
        {
            case "UNLOCKDEVICE" when (string)properties["operation"] == "AUTHORIZE":
                Event("ONCARD", new { allowAuthorize = true });
                break;
            case "AUTHORIZE":
                var amount = (long)properties["amount"];
                var approved = amount <= Balance;
                if (approved) Balance -= amount;
                Status(new Operation("SALE", amount, approved), "Insufficient funds");
                break;
            case "REMOVECARD":
                Event("ONCARDREMOVE", new { });
                break;
            case "VOID":
                var original = _operations.FirstOrDefault(o => o.Id == (string)properties["originalOperationId"]);
                var voidable = original is { Type: "SALE", Approved: true, Voided: false };
                if (voidable)
                {
                    original.Voided = true;
                    Balance += original.Amount;
                }
                Status(new Operation("VOID", original?.Amount ?? 0, voidable), "Operation not found or already voided");
                break;
            case "CLOSEDOC":
                var operationIds = properties["operationIds"].AsArray().Select(id => (string)id).ToList();
                foreach (var operation in _operations.Where(o => o.DocumentNr == (string)properties["documentNr"] && operationIds.Contains(o.Id)))
                    operation.DocumentOpen = false;
                break;
            case "PRINTTOTALS":
                Print(Totals("TOTALS"));
                break;
            case "CLOSEDAY" when !_operations.Any(o => o.DocumentOpen):
                Print(Totals("DAY CLOSED"));
                _day++;
                break;
        }
        return new { resultCode = "OK" };
    }

    /// <summary>
    /// A new operation with its own document, reported and, when approved, printed.
    /// </summary>
    private void Status(Operation operation, string declineText)
    {
        operation.Day = _day;
        _operations.Add(operation);
        _show($"{operation.Type} {(operation.Approved ? "approved" : "declined")}: operation {operation.Id}, document {operation.DocumentNr}, balance {Balance / 100m:0.00}");
        Event("ONTRNSTATUS", new
        {
            state = operation.Approved ? "Approved" : "Declined",
            text = operation.Approved ? "Approved" : declineText,
            operationId = operation.Id,
            documentNr = operation.DocumentNr
        });
        if (operation.Approved)
            Print($"{operation.Type}\nAmount: {operation.Amount / 100m:0.00}\nOperation: {operation.Id}\nDocument: {operation.DocumentNr}\nAPPROVED\n\\cl");
    }

    private string Totals(string title)
    {
        var today = _operations.Where(o => o.Day == _day && o.Approved).ToList();
        string Line(string type) => $"{type}: {today.Count(o => o.Type == type)} {today.Where(o => o.Type == type).Sum(o => o.Amount) / 100m:0.00}";
        return $"{title}\nDay: {_day}\n{Line("SALE")}\n{Line("VOID")}\n\\cl";
    }

    private void Print(string text) => Event("ONPRINT", new { receiptText = text });

    private void Event(string name, object properties) => _events.Enqueue(new { eventName = name, properties });

    private sealed class Operation(string type, long amount, bool approved)
    {
        private static readonly string Run = DateTime.Now.ToString("MMddHHmmss");
        private static int _count;
        private readonly int _number = ++_count;

        public string Id => $"OP{Run}{_number:D4}";
        public string DocumentNr => $"{Run}{_number:D4}";
        public string Type => type;
        public long Amount => amount;
        public bool Approved => approved;
        public bool Voided { get; set; }
        public bool DocumentOpen { get; set; } = true;
        public int Day { get; set; }
    }
}
