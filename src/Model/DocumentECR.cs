using System;

namespace Resto.Front.Api.ECRXConnectGE.Model;

/// <summary>
/// A terminal document and the operation it belongs to, as stored in the plug-in's database.
/// </summary>
public class DocumentECR
{
    public int Id { get; set; }

    public string OperationId { get; set; }

    public string DocumentNr { get; set; }

    public bool IsClosed { get; set; }

    public DateTime TimeCreate { get; set; }

    public static DocumentECR Create(string operationId, string documentNr, bool isClosed = false) => new()
    {
        OperationId = operationId,
        DocumentNr = documentNr,
        IsClosed = isClosed,
        TimeCreate = DateTime.UtcNow
    };
}
