namespace Resto.Front.Api.ECRXConnectGE.Enum;

/// <summary>
/// Steps of a card operation on the terminal, in the order they are reached.
/// </summary>
public enum State
{
    New,
    Unlock,
    OnCard,
    OnCardRemove,
    OnTrnStatus,
    ONKBD
}
