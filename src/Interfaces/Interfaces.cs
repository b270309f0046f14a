/*
 * Contracts that the plug-in's services are written against: checking settings, storing terminal
 * documents, reaching the host's log and services, and reacting to menu buttons, a closing cafe
 * session and closed documents. The tuple parameters follow the host callbacks: ICafeSession takes
 * the printer first, as CafeSessionClosing publishes it, while the report and document members
 * take the view manager first, as a menu button callback receives it.
 */
using Resto.Front.Api.ECRXConnectGE.Model;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.ECRXConnectGE.Interfaces;

internal interface IValidator
{
    bool IsValidConfig(out string error);
}

internal interface IStorage
{
    IEnumerable<DocumentECR> GetDocumentsByDateRange(int day);

    void Save(string operationId, string documentNr, bool isClosed);
}

internal interface IPluginContextWrapper
{
    ILog Log { get; }
    IOperationService OperationService { get; }
    IPluginIntegrationService PluginIntegrationService { get; }
    INotificationService NotificationService { get; }
}

internal interface IAddButtonToPluginsMenu
{
    void XReport(ValueTuple<IViewManager, IReceiptPrinter> tuple);

    void ZReport(ValueTuple<IViewManager, IReceiptPrinter> tuple);
}

internal interface ICafeSession
{
    void Closed(ValueTuple<IReceiptPrinter, IViewManager> tuple);
}

internal interface IClosedDocument
{
    void Closed((IViewManager viewManager, IReceiptPrinter receiptPrinter) tuple);

    void EnterDocumentAndClose((IViewManager viewManager, IReceiptPrinter receiptPrinter) tuple);

    void ClosedDocumentECRs(IEnumerable<DocumentECR> documentECRs);
}

internal interface IReportManager
{
    void XReport((IViewManager, IReceiptPrinter) tuple);

    void ZReport((IViewManager, IReceiptPrinter) tuple);
}
