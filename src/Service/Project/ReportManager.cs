/*
 * Prints X and Z reports from every configured terminal. For each terminal it runs CloseDay with
 * PRINTTOTALS or CLOSEDAY and prints each returned receipt on the given printer. When a terminal
 * returns no receipts, it passes the stored documents for a date range to the closed-document
 * service instead. Terminal settings come either from one set of values or from parallel indexed
 * lists.
 */
using Resto.Front.Api.ECRXConnectGE.Extensions;
using Resto.Front.Api.ECRXConnectGE.Interfaces;
using Resto.Front.Api.ECRXConnectGE.Properties;
using Resto.Front.Api.UI;
using System.Collections.Generic;

namespace Resto.Front.Api.ECRXConnectGE.Service.Project
{
    internal class ReportManager : IReportManager
    {
        private readonly IClosedDocument _closedDocument;
        private readonly ILog _log;
        private const string XReportCommand = "PRINTTOTALS";
        private const string ZReportCommand = "CLOSEDAY";
        /// <summary>
        /// Range passed to GetDocumentsByDateRange when a report produces no receipts.
        /// </summary>
        private const int Day = 2;
        readonly IStorage _storage;
        public ReportManager(IPluginContextWrapper pluginContext, IStorage storage, IClosedDocument closedDocument)
        {            
            _closedDocument = closedDocument;
            _log = pluginContext.Log;
            _storage = storage;
        }

        public void XReport((IViewManager, IReceiptPrinter) tuple)
        {
            _log.StartMethod(string.Empty);
            Report(tuple, XReportCommand);
            _log.FinishMethod(string.Empty);
        }

        public void ZReport((IViewManager, IReceiptPrinter) tuple)
        {
            _log.StartMethod(string.Empty);
            Report(tuple, ZReportCommand);
            _log.FinishMethod(string.Empty);
        }

        /// <summary>
        /// A null receipt list means the session could not be opened, and it stops the whole loop,
        /// so later terminals get no report. An empty list triggers closing of stored documents,
        /// and then nothing is printed.
        /// </summary>
        private void Report((IViewManager, IReceiptPrinter) tuple, string command)
        {
            _log.StartMethod(string.Empty);
            foreach (var setting in GetAllSettings())
            {
                var (server, port, api, currency, language) = setting;
                var ecrx = new ECRX(server, port, api, currency, language);
                ecrx.CloseDay(out var receipt, command);
                _log.DebugInfo("receipt", receipt);
                if (receipt == null)
                {
                    _log.DebugError("receipt == null");
                    return;
                }
                if (receipt.Count == 0)
                {                    
                    _log.DebugWarn("receipt.Count == 0");
                    var docECRs = _storage.GetDocumentsByDateRange(Day);
                    _closedDocument.ClosedDocumentECRs(docECRs);
                }
                foreach (var item in receipt)
                {
                    Helper.Print(tuple.Item2, item);
                }
            }
            _log.FinishMethod(string.Empty);
        }
        /// <summary>
        /// Yields settings lazily, one terminal at a time. In multiple mode each entry is
        /// "label|value" and the part after the first '|' is used, so "Bar|8080" gives port 8080.
        /// All five lists are indexed up to the count of ServersMultiple, and an entry without '|'
        /// throws.
        /// </summary>
        private IEnumerable<(string, int, int, string, string)> GetAllSettings()
        {
            if (Settings.Default.UseMultipleTerminals)
            {
                for (var index = 0; index < Settings.Default.ServersMultiple.Count; index++)
                {
                    yield return (
                     Settings.Default.ServersMultiple[index].Split('|')[1],
                     int.Parse(Settings.Default.PortsMultiple[index].Split('|')[1]),
                     int.Parse(Settings.Default.ApiVersionsMultiple[index].Split('|')[1]),
                     Settings.Default.CurrenciesMultiple[index].Split('|')[1],
                     Settings.Default.LanguaresMultiple[index].Split('|')[1]
                     );
                }
            }
            else
            {
                yield return (
                    Settings.Default.Server,
                    Settings.Default.Port,
                    Settings.Default.ApiVersion,
                    Settings.Default.Currency,
                    Settings.Default.Languare
                    );
            }
        }
    }
}
