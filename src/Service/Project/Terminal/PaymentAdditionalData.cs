namespace Resto.Front.Api.ECRXConnectGE.Service.Project.Terminal;

/// <summary>
/// The payment's custom data. Without any, Error tells so.
/// </summary>
public class PaymentAdditionalData
{
    public bool SilentPay { get; set; }

    public string OperationID { get; set; }

    public string Error { get; set; }

    public static PaymentAdditionalData Create(IPaymentDataContext context) =>
        context.GetCustomData<PaymentAdditionalData>()
        ?? new PaymentAdditionalData { Error = Resource.Resource.CustomDataIsNullOrEmpty };
}
