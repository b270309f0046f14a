/*
 * Hosted service that wires the plugin into the front. On start it subscribes to the cafe session
 * closing and culture change notifications, adds four plugins-menu buttons for closing documents
 * and for the X and Z reports, and registers the payment processor as a payment system. Each
 * registration returns a disposable that is pushed onto one stack, and stopping or disposing pops
 * and disposes them in reverse order. StopAsync and DisposeAsync can both run, since the second
 * pass finds the stack empty.
 */
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.ECRXConnectGE.Interfaces;
using Resto.Front.Api.Data.Payments;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.ECRXConnectGE.Subscriptions;

internal sealed class Subscription : IHostedService, IAsyncDisposable
{
    private readonly IAddButtonToPluginsMenu _addButtonToPluginsMenu;
    private readonly ICafeSession _cafeSessionClosing;
    private readonly IPluginContextWrapper _pluginContext;
    private readonly IPaymentProcessor _paymentProcessor;
    /// <summary>
    /// Holds the disposable of each registration made in Subscribe; Unsubscribe empties it.
    /// </summary>
    private readonly Stack<IDisposable> _subscriptions;
    private readonly IClosedDocument _closedDocument;

    public Subscription(
        IPaymentProcessor paymentProcessor,
        IPluginContextWrapper pluginContextWrapper,
        IAddButtonToPluginsMenu addButtonToPluginsMenu,
        ICafeSession cafeSessionClosing,
        IClosedDocument closedDocument)
    {
        _addButtonToPluginsMenu = addButtonToPluginsMenu;
        _cafeSessionClosing = cafeSessionClosing;
        _pluginContext = pluginContextWrapper;
        _paymentProcessor = paymentProcessor;
        _subscriptions = [];
        _closedDocument = closedDocument;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Subscribe();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Unsubscribe();
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        Unsubscribe();
        return new ValueTask();
    }

    private void Subscribe()
    {
        // Closing the cafe session triggers a Z report through CafeSession.Closed.
        _subscriptions.Push(
            _pluginContext.NotificationService.CafeSessionClosing
                .Subscribe(_cafeSessionClosing.Closed));

        _subscriptions.Push(
            _pluginContext.OperationService.AddButtonToPluginsMenu(
                "ECRXConnectGE: " + Resource.Resource.ClosedDocument, _closedDocument.Closed));

        _subscriptions.Push(
            _pluginContext.OperationService.AddButtonToPluginsMenu(
                "ECRXConnectGE: " + Resource.Resource.EnterTheDocumentNumberAndCloseIt,
                _closedDocument.EnterDocumentAndClose));

        _subscriptions.Push(
            _pluginContext.OperationService.AddButtonToPluginsMenu(
                "ECRXConnectGE: X " + Resource.Resource.Report,
                _addButtonToPluginsMenu.XReport));

        _subscriptions.Push(
            _pluginContext.OperationService.AddButtonToPluginsMenu(
                "ECRXConnectGE: Z " + Resource.Resource.Report,
                _addButtonToPluginsMenu.ZReport));

        _subscriptions.Push(
            _pluginContext.OperationService.RegisterPaymentSystem(
                _paymentProcessor, false, default(FiscalPaymentTypeGroup)));

        _subscriptions.Push(
            _pluginContext.NotificationService.CurrentCultureChanged.Subscribe(
                _ =>
                {
                    InitLocalization(_.Item1, _.Item2);
                }));
    }

    /// <summary>
    /// Applies the given cultures as the process-wide defaults for new threads and to the calling
    /// thread. When both arguments are null, as in a call with no arguments, the host terminal's
    /// culture and UI culture are used instead.
    /// </summary>
    private static void InitLocalization(CultureInfo culture = null, CultureInfo uiCulture = null)
    {
        if (culture == null && uiCulture == null)
        {
            IHostTerminalSettings hostTerminalSettings =
                PluginContext.Operations.GetHostTerminalSettings();
            culture = hostTerminalSettings.Culture;
            uiCulture = hostTerminalSettings.UICulture;
        }
        CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = uiCulture;
        Thread.CurrentThread.CurrentCulture = culture;
    }

    private void Unsubscribe()
    {
        // Popping until the stack is empty makes repeated calls harmless and disposes in reverse
        // of registration order, so the culture subscription goes first and the session closing
        // subscription goes last.
        while (_subscriptions.Count > 0)
            _subscriptions.Pop().Dispose();
    }
}
