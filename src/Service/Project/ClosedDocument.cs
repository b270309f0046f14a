/*
 * Finds fiscal documents and closes them through the ECRX client. Closed scans the host's Logs
 * folder for this plugin's logs, plain or zipped, skipping files that cannot be opened. It cuts
 * the trailing JSON object out of each line and collects operation id and document number pairs.
 * Pairs without an operation id are dropped, duplicates are removed, and the rest go to
 * ClosedDocumentECRs. EnterDocumentAndClose instead closes one pair typed by the user as
 * "operationId:documentNr". ClosedDocumentECRs builds a fresh ECRX from Settings on every call.
 */
using Newtonsoft.Json.Linq;
using Resto.Front.Api.ECRXConnectGE.Extensions;
using Resto.Front.Api.ECRXConnectGE.Interfaces;
using Resto.Front.Api.ECRXConnectGE.Model;
using Resto.Front.Api.ECRXConnectGE.Properties;
using Resto.Front.Api.ECRXConnectGE.Resource;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace Resto.Front.Api.ECRXConnectGE.Service.Project
{
    internal sealed class ClosedDocument: IClosedDocument
    {
        private IPluginContextWrapper _pluginContext;
        public ClosedDocument(IPluginContextWrapper pluginContext)
        {
            _pluginContext = pluginContext;
            _log = _pluginContext.Log;
        }
        private const string NameFolderLogs = "Logs";
        private readonly ILog _log;

        public void Closed((IViewManager viewManager, IReceiptPrinter receiptPrinter) tuple)
        {
            _log.StartMethod();
            List<DocumentECR> documentECR = GetDocumentFromLogs();
            ClosedDocumentECRs(documentECR);
            _log.FinishMethod();
        }

        public void EnterDocumentAndClose((IViewManager viewManager, IReceiptPrinter receiptPrinter) tuple)
        {
            _log.StartMethod();
            var stringResult = tuple.viewManager.ShowKeyboard(Resource.Resource.Document,
                Resource.Resource.Enter + " " + Resource.Resource.Document, true, Int32.MaxValue);

            // A null or empty keyboard result ends the method without contacting the ECRX server.
            if (string.IsNullOrEmpty(stringResult))
            {
                _log.FinishMethod("string.IsNullOrEmpty(stringResult)");
                return;
            }

            string[] splitDocument = stringResult.Split(':');

            _log.DebugInfo(nameof(splitDocument), splitDocument);

            // Input needs exactly one colon: "123:45" gives operation id "123" and document number
            // "45", while "12:3:4" gives three parts and returns here.
            if (splitDocument.Length != 2) { return; }

            var documentValue = DocumentECR.Create(splitDocument[0], splitDocument[1]);

            ClosedDocumentECRs(new[] {documentValue});
            _log.FinishMethod();
        }


        public void ClosedDocumentECRs(IEnumerable<DocumentECR> documentECRs)
        {
            _log.StartMethod(nameof(documentECRs), documentECRs);
            // An empty sequence returns before any ECRX client is created; Count() enumerates the
            // sequence once.
            if (documentECRs.Count() == 0) { return; }

            ECRX ecr = new ECRX(Settings.Default.Server, Settings.Default.Port, Settings.Default.ApiVersion, Settings.Default.Currency, Settings.Default.Languare);
            ecr.ClosedDocument(documentECRs);
            _log.FinishMethod();
        }

        private List<DocumentECR> GetDocumentFromLogs()
        {
            _log.StartMethod();
            List<DocumentECR> documents = new List<DocumentECR>();
            var logFiles = GetLogFiles();
            _log.DebugInfo("logFiles is", logFiles);
            foreach (string filePath in logFiles)
            {
                if (!IsFileAvailable(filePath)) { continue; }
                foreach (string line in ReadLines(filePath))
                {
                    // Matches from the first '{' on the line to a '}' that ends it, so "sent
                    // {"params":{...}}" yields the whole trailing object; lines not ending in '}'
                    // are skipped.
                    Match match = Regex.Match(line, @"\{.*\}$");
                    if (!match.Success) { continue; }
                    AddDocuments(documents, match);
                }
            }
            // Entries with a null operation id are dropped here, and Distinct relies on
            // DocumentECR's own equality.
            documents = documents.Where(x => x.OperationId != null).Distinct().ToList();
            _log.FinishMethod();
            return documents;
        }

        private IEnumerable<string> GetLogFiles()
        {
            _log.StartMethod();
            // Three GetParent steps climb from the data storage path: for X/A/B/C they reach X, so
            // logs are read from X/Logs.
            var logsFolderPath = Path.Combine(Directory.GetParent(Directory.GetParent(Directory.GetParent(_pluginContext.PluginIntegrationService.GetDataStorageDirectoryPath()).FullName).FullName).FullName, NameFolderLogs);
            var pluginName = Settings.Default.PluginFolderName;
            // EnumerateFiles is lazy, so this filter runs only when GetDocumentFromLogs loops over
            // the result, after FinishMethod has logged.
            var logFiles = Directory.EnumerateFiles(logsFolderPath)
                                        .Where(path =>
                                        {
                                            var fileName = Path.GetFileName(path);
                                            // Archived .zip logs pass this filter too; ReadLines
                                            // reads the logs inside them.
                                            return IsLogFile(pluginName, fileName) || IsArchivedLog(pluginName, fileName);
                                        });
            _log.FinishMethod();
            return logFiles;
        }

        private static bool IsLogFile(string pluginName, string fileName)
        {
            // The suffix test is case-insensitive, so a prefixed name such as
            // "old-plugin-Name.log" also counts as a log.
            return fileName == $"plugin-{pluginName}.log" || fileName.EndsWith($"plugin-{pluginName}.log", StringComparison.OrdinalIgnoreCase);
        }
        private bool IsArchivedLog(string pluginName, string fileName)
        {
            return fileName.EndsWith($"plugin-{pluginName}.zip", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// A log is read line by line as text, and an archived .zip log entry by entry.
        /// </summary>
        private static IEnumerable<string> ReadLines(string filePath)
        {
            // Non-zip files are streamed lazily with File.ReadLines, one line at a time.
            if (!filePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string line in File.ReadLines(filePath)) { yield return line; }
                yield break;
            }
            // Every entry in the archive is read as text, whatever its name or extension.
            using (ZipArchive archive = ZipFile.OpenRead(filePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    using (StreamReader reader = new StreamReader(entry.Open()))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null) { yield return line; }
                    }
                }
            }
        }
        private bool IsFileAvailable(string path)
        {
            _log.StartMethod();
            bool result = false;
            try
            {
                // FileShare.ReadWrite lets the check pass while the host still writes the log; the
                // handle is closed at once, since it only tests access.
                using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return result = true;
                }
            }
            catch
            {
                // Any exception while opening, such as a sharing violation or missing file, marks
                // the file unavailable.
                return result = false;
            }
            finally { _log.FinishMethod("result is ", result); }
        }
        private void AddDocuments(List<DocumentECR> documents, Match jsonMatch)
        {
            try
            {
                var data = JObject.Parse(jsonMatch.Value);

                // Two JSON shapes are accepted: properties.operationId, or else params.operationID
                // with a capital "ID".
                var operationId = data["properties"]?["operationId"]?.ToString() ?? data["params"]?["operationID"]?.ToString();
                var documentNr = data["properties"]?["documentNr"]?.ToString() ?? data["params"]?["documentNr"]?.ToString();

                // A missing operation id is still added here; GetDocumentFromLogs filters such
                // entries out afterwards.
                if (!String.IsNullOrEmpty(documentNr))
                    documents.Add(DocumentECR.Create(operationId, documentNr));
            }
            catch { }
        }
    }
}
