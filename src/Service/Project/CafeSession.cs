/*
 * Runs a Z report when the cafe session closing notification fires, by forwarding to the report
 * manager.
 */
using Resto.Front.Api.ECRXConnectGE.Interfaces;
using Resto.Front.Api.UI;
using System;

namespace Resto.Front.Api.ECRXConnectGE.Service.Project;

using Resto.Front.Api.ECRXConnectGE.Extensions;

internal class CafeSession : ICafeSession
{
    private readonly ILog _log;
    private readonly IReportManager _reportManager;
    public CafeSession(
        IReportManager reportManager,
        IPluginContextWrapper pluginContext)
    {
        _reportManager = reportManager;
        _log = pluginContext.Log;
    }

    public void Closed(ValueTuple<IReceiptPrinter, IViewManager> tuple)
    {
        _log.StartMethod();
        // The notification tuple holds the printer first, while ZReport takes the view manager
        // first, so the items are swapped here.
        _reportManager.ZReport(new ValueTuple<IViewManager, IReceiptPrinter>(tuple.Item2, tuple.Item1));
        _log.FinishMethod();
    }
}
