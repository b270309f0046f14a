/*
 * Data access for DocumentECR records through PluginDbContext: it queries by creation date or open
 * state, inserts new records, and marks matching records closed. Each write calls SaveChanges at
 * once, so changes are persisted per call rather than batched.
 */
using Resto.Front.Api.ECRXConnectGE.Interfaces;
using Resto.Front.Api.ECRXConnectGE.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.ECRXConnectGE.Service.Storages;
using System.Data.Entity;

using Resto.Front.Api.ECRXConnectGE.Extensions;

internal sealed class Storage : IStorage
{
    private readonly ILog _log;
    private readonly PluginDbContext _pluginDbContext;

    public Storage(
        PluginDbContext pluginDbContext,
        IPluginContextWrapper pluginContext)
    {
        _log = pluginContext.Log;
        _pluginDbContext = pluginDbContext;
    }

    public IEnumerable<DocumentECR> GetDocumentsByDateRange(int day)
    {
        _log.StartMethod("");

        // The window starts at UTC midnight day days back and ends one day after now; for example,
        // day = 2 at 10:00 UTC covers from midnight two days ago up to 10:00 tomorrow.
        var start = DateTime.UtcNow.Date.AddDays(-day);
        var end = DateTime.UtcNow.AddDays(1);

        var documents = _pluginDbContext.DocumentECRs
            .Where(x => x.TimeCreate >= start && x.TimeCreate < end)
            .ToList();
        
        _log.FinishMethod("documents is", documents);
        return documents;
    }

    public IEnumerable<DocumentECR> GetNotClosedDocuments()
    {
        // Returns a query that has not run yet; it runs against the context each time the caller
        // enumerates it.
        return _pluginDbContext.DocumentECRs.Where(x => !x.IsClosed);
    }

    public void Save(string operationId, string documentNr, bool isClosed)
    {
        _log.StartMethod();

        var document = DocumentECR.Create(operationId, documentNr, isClosed);

        _pluginDbContext.DocumentECRs.Add(document);
        _pluginDbContext.SaveChanges();

        _log.FinishMethod();
    }
    
    public void UpdateDocument(DocumentECR document)
    {
        _log.StartMethod();

        // Closes every row that shares either the operation id or the document number, so one call
        // can close several records.
        _pluginDbContext.DocumentECRs.Where(x => x.OperationId == document.OperationId
                                                 || x.DocumentNr == document.DocumentNr)
                                     .ForEachAsync(x => x.IsClosed = true).Wait();

        _pluginDbContext.SaveChanges();
        _log.FinishMethod();
    }
}
