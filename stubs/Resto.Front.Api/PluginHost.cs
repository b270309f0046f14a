// Stand-in for the front-office host program: loads one plug-in in this process and serves it
// (log file, messages, menu buttons, payment systems, notifications, printer, keyboard, payments).
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reflection;
using System.Text.Json;

namespace FrontHost;

public sealed class PluginHost(string root, Func<string> readLine, Action<string> show)
    : IOperationService, IPluginIntegrationService, INotificationService, ILog, IReceiptPrinter, IViewManager, IDisposable
{
    private readonly Subject<(IReceiptPrinter, IViewManager)> _cafeSessionClosing = new();
    private readonly Subject<(CultureInfo, CultureInfo)> _cultureChanged = new();
    private readonly List<IPaymentType> _paymentTypes = [];
    private IFrontPlugin _plugin;
    private bool _shutdown;
    private string _name;

    public List<(string Caption, Action<(IViewManager, IReceiptPrinter)> Callback)> Buttons { get; } = [];
    public List<IPaymentProcessor> PaymentSystems { get; } = [];
    public List<string> Messages { get; } = [];
    public List<string> Slips { get; } = [];
    public bool IsLoaded => _plugin != null;
    private string LogFile => Path.Combine(root, "Logs", $"plugin-{_name}.log");

    /// <summary>
    /// Creates the assembly's plug-in; a plug-in that shuts itself down while starting is unloaded.
    /// </summary>
    public void Load(Assembly assembly)
    {
        _name = assembly.GetName().Name;
        Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
        (PluginContext.Log, PluginContext.Operations, PluginContext.Integration, PluginContext.Notifications) = (this, this, this, this);
        PluginContext.OnShutdown = Unload;
        _shutdown = false;
        var plugin = (IFrontPlugin)Activator.CreateInstance(assembly.GetTypes().Single(t => typeof(IFrontPlugin).IsAssignableFrom(t)));
        if (_shutdown) plugin.Dispose();
        else _plugin = plugin;
    }

    public void Unload()
    {
        _shutdown = true;
        var plugin = _plugin;
        _plugin = null;
        plugin?.Dispose();
    }

    public void Dispose() => Unload();

    public void PressButton(int index) => Buttons[index].Callback((this, this));

    public void CloseCafeSession() => _cafeSessionClosing.OnNext((this, this));

    public void ChangeCulture(CultureInfo culture, CultureInfo uiCulture) => _cultureChanged.OnNext((culture, uiCulture));

    /// <summary>
    /// Pays an order of one payment item through the registered payment system; silently when
    /// the payment system says it can.
    /// </summary>
    public Payment Pay(decimal sum, string paymentType = "Card", string customData = null, bool silently = false)
    {
        var payment = new Payment(sum, new Order(Guid.NewGuid(), Random.Shared.Next(1, 1000)), new PaymentItem(Guid.NewGuid(), GetPaymentType(paymentType)), new PaymentDataContext(customData));
        var system = PaymentSystems.Last();
        // This stub passes null for the point of sale and the cashier, whereas the real host
        // supplies the actual point of sale and the cashier making the payment.
        if (!silently)
            system.Pay(sum, payment.Order, payment.Item, Guid.NewGuid(), null, null, this, this, this, payment.Context);
        else if (system.CanPaySilently(sum, payment.Order.Id, payment.Item.Type.Id, payment.Context))
            system.PaySilently(sum, payment.Order, payment.Item, Guid.NewGuid(), null, null, this, payment.Context);
        else
            return null;
        return payment;
    }

    public void Refund(Payment payment) =>
        PaymentSystems.Last().ReturnPayment(payment.Sum, payment.Order.Id, payment.Item.Type.Id, Guid.NewGuid(), null, null, this, this, payment.Context);

    public void Cancel(Payment payment) =>
        PaymentSystems.Last().EmergencyCancelPayment(payment.Sum, payment.Order.Id, payment.Item.Type.Id, Guid.NewGuid(), null, null, this, this, payment.Context);

    private IPaymentType GetPaymentType(string name)
    {
        var type = _paymentTypes.FirstOrDefault(t => t.Name == name);
        if (type == null) _paymentTypes.Add(type = new PaymentType(Guid.NewGuid(), name, PaymentTypeKind.Card));
        return type;
    }

    public void AddNotificationMessage(string message, string source) => Show($"[{source}] {message}");

    public void AddErrorMessage(string message, string source) => Show($"[{source}] error: {message}");

    public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
    {
        var button = (caption, new Action<(IViewManager, IReceiptPrinter)>(callback));
        Buttons.Add(button);
        return Disposable.Create(() => Buttons.Remove(button));
    }

    public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentSystem, bool canProcessOtherTerminalsPayments, FiscalPaymentTypeGroup group)
    {
        PaymentSystems.Add(paymentSystem);
        return Disposable.Create(() => PaymentSystems.Remove(paymentSystem));
    }

    public IHostTerminalSettings GetHostTerminalSettings() => new TerminalSettings(CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);

    public IReadOnlyList<IPaymentType> GetPaymentTypes() => _paymentTypes;

    /// <summary>
    /// This stub always returns 1.0, while the real host returns its own application version.
    /// </summary>
    public string GetApplicationVersion() => "1.0";

    /// <summary>
    /// Three folders below the root, whose Logs folder holds the plug-in's log.
    /// </summary>
    public string GetDataStorageDirectoryPath() => Path.Combine(root, "Plugins", _name, "Data");

    public IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosing => _cafeSessionClosing;

    public IObservable<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged => _cultureChanged;

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message) => Write("ERROR", message);

    public void Print(ReceiptSlip slip)
    {
        var text = string.Join(Environment.NewLine, slip.Doc.Elements().Select(e => e.Name == "pagecut" ? "--------- cut ---------" : e.Value));
        Slips.Add(text);
        show(text);
    }

    public string ShowKeyboard(string title, string text, bool isMultiline, int maxLength)
    {
        show($"{title}: {text}");
        // The answer is the next console line here, where the real host shows an on-screen
        // keyboard to the cashier.
        return readLine();
    }

    private void Show(string message)
    {
        Messages.Add(message);
        show(message);
    }

    private void Write(string level, string message)
    {
        lock (_paymentTypes)
            File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
    }

    private sealed record TerminalSettings(CultureInfo Culture, CultureInfo UICulture) : IHostTerminalSettings;

    private sealed record Order(Guid Id, int Number) : IOrder;

    private sealed record PaymentType(Guid Id, string Name, PaymentTypeKind Kind) : IPaymentType;

    private sealed record PaymentItem(Guid Id, IPaymentType Type) : IPaymentItem;
}

public sealed record Payment(decimal Sum, IOrder Order, IPaymentItem Item, PaymentDataContext Context);

/// <summary>
/// The data of one payment: rollback data kept for its refund, custom data given as JSON.
/// </summary>
public sealed class PaymentDataContext(string customData) : IPaymentDataContext
{
    private object _rollbackData;

    public T GetRollbackData<T>() => _rollbackData is T data ? data : default;

    public void SetRollbackData<T>(T data) => _rollbackData = data;

    public T GetCustomData<T>() =>
        string.IsNullOrEmpty(customData) ? default : JsonSerializer.Deserialize<T>(customData, JsonSerializerOptions.Web);
}
