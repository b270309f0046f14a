/*
 * Menu-button handlers that pass the X and Z report actions, with the view manager and receipt
 * printer supplied by the front, on to the report manager, logging entry and exit around each
 * call.
 */
using Resto.Front.Api.ECRXConnectGE.Interfaces;
using Resto.Front.Api.UI;
using System;

namespace Resto.Front.Api.ECRXConnectGE.Service.Project;

using Resto.Front.Api.ECRXConnectGE.Extensions;

internal sealed class AddButtonToPluginsMenu : IAddButtonToPluginsMenu
{
    private readonly ILog _log;
    private readonly IReportManager _reportManager;

    public AddButtonToPluginsMenu(
        IReportManager reportManager,
        IPluginContextWrapper pluginContext)
    {
        _reportManager = reportManager;
        _log = pluginContext.Log;
    }

    public void XReport(ValueTuple<IViewManager, IReceiptPrinter> tuple)
    {
        // If the report manager throws, FinishMethod is skipped and the exception goes on to the
        // caller.
        _log.StartMethod();
        _reportManager.XReport(tuple);
        _log.FinishMethod();
    }

    public void ZReport(ValueTuple<IViewManager, IReceiptPrinter> tuple)
    {
        _log.StartMethod();
        _reportManager.ZReport(tuple);
        _log.FinishMethod();
    }
}
