namespace Resto.Front.Api.ECRXConnectGE.Model;

/// <summary>
/// Answer of openpos.
/// </summary>
public class TokenAnswer
{
    public string accessToken { get; set; }
}

/// <summary>
/// Answer of getevent: the next event of the terminal, with an empty name when none is queued.
/// </summary>
public class EventAnswer
{
    public string eventName { get; set; }

    public EventProperties properties { get; set; }
}

public class EventProperties
{
    public string state { get; set; }

    public string text { get; set; }

    public string operationID { get; set; }

    public string documentNr { get; set; }

    public bool allowAuthorize { get; set; }

    public string receiptText { get; set; }
}

/// <summary>
/// Answer of executeposcmd.
/// </summary>
public class Result
{
    public string resultCode { get; set; }
}
