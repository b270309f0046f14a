/*
 * Connects the POS payment pipeline to an ECRX card terminal, building a terminal client on each
 * call from settings chosen by payment type name. Pay and PaySilently run the sale, print any
 * slips, record the result in storage and keep the terminal response as the payment's rollback
 * data. ReturnPayment, ReturnPaymentSilently and EmergencyCancelPayment run a refund, which needs
 * the operation ID from that rollback data or from additional data in the payment context. Every
 * failure in these paths reaches the caller as PaymentActionFailedException.
 */
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.ECRXConnectGE.Extensions;
using Resto.Front.Api.ECRXConnectGE.Model;
using Resto.Front.Api.ECRXConnectGE.Properties;
using Resto.Front.Api.ECRXConnectGE.Resource;
using Resto.Front.Api.ECRXConnectGE.Service.Project;
using Resto.Front.Api.ECRXConnectGE.Service.Project.Terminal;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.ECRXConnectGE.Interfaces;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.ECRXConnectGE.Service.PaymentProcessor
{
    /// <summary>
    /// Derives from MarshalByRefObject so the host can call it through a proxy across an
    /// application domain boundary; InitializeLifetimeService below keeps that proxy from expiring.
    /// </summary>
    internal sealed class ECRXPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        private readonly ILog _log;
        private readonly IStorage _storage;
        /// <summary>
        /// IsResultValid compares the terminal's state with this using ordinal, case-sensitive
        /// equality, so any other value, including a different casing, counts as a failure.
        /// </summary>
        private const string CorrectResult = "Approved";

        public ECRXPaymentProcessor(IPluginContextWrapper pluginContext, IStorage storage)
        {
            _log = pluginContext.Log;
            _storage = storage;
        }

        /// <summary>
        /// The key and the display name are the same literal.
        /// </summary>
        public string PaymentSystemKey => "ECRXConnectGE";

        public string PaymentSystemName => "ECRXConnectGE";

        /// <summary>
        /// Returns (server, port, api version, currency, language) for the terminal serving a
        /// payment type. With multiple terminals off, the global settings are returned unchanged.
        /// Otherwise each field starts at its global value, and each "name|value" entry in the
        /// matching *Multiple list overrides it when the name part equals the payment type name,
        /// trimmed and case-insensitive. The loops never break, so a later matching entry wins over
        /// an earlier one.
        /// </summary>
        private (string, int, int, string, string) GetSettingsByPaymentType(string name)
        {
            PluginLog.StartMethod(_log, "name is ", name);
            if (!Settings.Default.UseMultipleTerminals)
            {
                PluginLog.DebugInfo(_log, "Settings.Default.UseMultipleTerminals is", Settings.Default.UseMultipleTerminals);
                return (Settings.Default.Server, Settings.Default.Port, Settings.Default.ApiVersion,
                        Settings.Default.Currency, Settings.Default.Languare);
            }

            string server = Settings.Default.Server;
            int port = Settings.Default.Port;
            int apiVersion = Settings.Default.ApiVersion;
            string currency = Settings.Default.Currency;
            string languare = Settings.Default.Languare;

            foreach (string item in Settings.Default.ServersMultiple)
            { 
                PluginLog.DebugInfo(_log, $"Settings.Default.ServersMultiple is {item}");
                // Only the name part is trimmed, so the server value is used exactly as written
                // after the '|'. An entry with no '|' throws IndexOutOfRangeException when it
                // matches, and the callers turn that into a payment failure.
                if (item.Split('|')[0].Trim().ToLower() == name.ToLower().Trim())
                {
                    server = item.Split('|')[1];
                }
            }

            foreach (string item in Settings.Default.PortsMultiple)
            {
                PluginLog.DebugInfo(_log, $"Settings.Default.ServersMultiple is {item}");
                PluginLog.DebugInfo(_log, $"{item.Split('|')[0].Trim().ToLower()} == {name.ToLower().Trim()}");
                if (item.Split('|')[0].Trim().ToLower() == name.ToLower().Trim())
                {
                    // int.Parse accepts surrounding whitespace, so "Visa | 8080" gives 8080. A
                    // non-numeric value throws FormatException, which Pay and ReturnPayment wrap
                    // as PaymentActionFailedException.
                    port = int.Parse(item.Split('|')[1]);
                }
            }

            foreach (string item in Settings.Default.ApiVersionsMultiple)
            {
                PluginLog.DebugInfo(_log, $"Settings.Default.ServersMultiple is {item}");
                if (item.Split('|')[0].Trim().ToLower() == name.ToLower().Trim())
                {
                    apiVersion = int.Parse(item.Split('|')[1]);
                }
            }

            foreach (string item in Settings.Default.CurrenciesMultiple)
            {
                PluginLog.DebugInfo(_log, $"Settings.Default.ServersMultiple is {item}");
                if (item.Split('|')[0].Trim().ToLower() == name.ToLower().Trim())
                {
                    currency = item.Split('|')[1];
                }
            }

            foreach (string item in Settings.Default.LanguaresMultiple)
            {
                PluginLog.DebugInfo(_log, $"Settings.Default.ServersMultiple is {item}");
                if (item.Split('|')[0].Trim().ToLower() == name.ToLower().Trim())
                {
                    languare = item.Split('|')[1];
                }
            }
            PluginLog.FinishMethod(_log, $"server {server}, port {port}, api_version {apiVersion}, {currency}, language {languare}");
            return (server, port, apiVersion, currency, languare);
        }

        /// <summary>
        /// A null response fails with the generic resource error. A response whose state is not
        /// "Approved" fails with the terminal's own text as the error.
        /// </summary>
        private static bool IsResultValid(EventProperties result, out string error)
        {
            error = string.Empty;
            if (result == null)
            {
                error = Resource.Resource.Error;
                return false;
            }

            if (result.state != CorrectResult)
            {
                error = result.text;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses exactly the refund path of ReturnPayment, so an emergency cancel also needs
        /// rollback data or an operation ID in the context.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Returning null gives the remoting object no lease, so it is never disconnected for idle
        /// time while the host holds it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Refunds without an order are refused outright. Payment deletion below is refused the
        /// same way.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Resolves terminal settings from the payment item's type name, sends the sale, and
        /// validates the response. On approval it prints the slips, marks the operation as
        /// successful in storage and stores the response as rollback data for a later refund.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginLog.StartMethod(_log, $"sum is {sum} order.id is:{order.Id}");
            try
            {
                (string server, int port, int apiVersion, string currency, string languare) = GetSettingsByPaymentType(paymentItem.Type.Name);
                ECRX terminal = new ECRX(server, port, apiVersion, currency, languare);
                EventProperties result = terminal.Payment(sum, out List<string> slips);
                // A declined result that still carries an operation ID is saved with the false
                // flag before throwing, so the attempt is recorded even though the payment fails.
                if (!IsResultValid(result, out string error))
                {
                    if (result != null)
                    {
                        _storage.Save(result.operationID, result.documentNr, false);
                    }
                    PluginLog.DebugError(_log, error);
                    throw new PaymentActionFailedException(error, false);
                }

                if (slips != null && slips.Count > 0)
                {
                    foreach (string slip in slips)
                    {
                        Helper.Print(printer, slip);
                    }
                }

                // Storage and rollback data are written after the slips are printed. Helper.Print
                // only logs a print error, so a failed slip does not fail an approved payment.
                _storage.Save(result.operationID, result.documentNr, true);
                // GetOperationId reads this back on refund, so the operation ID stays tied to this
                // payment.
                context.SetRollbackData(result);
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.Message);
                // A rethrow keeps the original message and stack trace for failures this method
                // raised itself.
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                // Any other exception, such as a settings parse error or a terminal exception, is
                // wrapped so the host only ever sees PaymentActionFailedException.
                throw new PaymentActionFailedException(ex.Message, false);
            }
            PluginLog.FinishMethod(_log, "");
        }

        /// <summary>
        /// Returns the SilentPay flag parsed from the payment context's additional data.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            PluginLog.StartMethod(_log, "");
            PaymentAdditionalData paymentAdditionalData = PaymentAdditionalData.Create(context);
            PluginLog.FinishMethod(_log, "paymentAdditionalData is", paymentAdditionalData);
            return paymentAdditionalData.SilentPay;
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginLog.StartMethod(_log, $"sum is {sum}, order.Id is {order.Id}, order.Number is {order.Number}, paymentItem.Id is {paymentItem.Id}, paymentItem.Type.Kind is {paymentItem.Type.Kind}");
            // Passes null for the operation service and the view manager. Pay uses neither of
            // them, so a silent payment follows the same path as an interactive one.
            Pay(sum, order, paymentItem, transactionId, pointOfSale, cashier, null, printer, null, context);
            PluginLog.FinishMethod(_log, "");
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginLog.StartMethod(_log, $"sum is{sum}, orderId is {orderId}");
            try
            {
                // GetOperationId throws when no ID can be found at all. The check below also
                // rejects an empty string, which rollback data can still return.
                string operationId = GetOperationId(context);
                PluginLog.DebugInfo(_log, "operationID is", operationId);
                if (string.IsNullOrEmpty(operationId))
                {
                    PluginLog.DebugError(_log, "It is not possible to make a refund without a transaction number.");
                    throw new PaymentActionFailedException(Resource.Resource.NotPossibleToMakeARefundWithoutATransactionId, false);
                }

                (string server, int port, int apiVersion, string currency, string languare) = GetSettingsByPaymentType(PluginContext.Operations.GetPaymentTypeById(paymentTypeId).Name);
                ECRX terminal = new ECRX(server, port, apiVersion, currency, languare);
                // The refund references the original sale by its operation ID.
                EventProperties result = terminal.Refund(sum, operationId, out List<string> slips);
                // Only a failed refund is written to storage. A successful one prints its slips
                // and writes nothing.
                if (!IsResultValid(result, out string error))
                {
                    if (result != null)
                    {
                        _storage.Save(result.operationID, result.documentNr, false);
                    }
                    PluginLog.DebugError(_log, error);
                    throw new PaymentActionFailedException(error, false);
                }

                if (slips != null && slips.Count > 0)
                {
                    foreach (string slip in slips)
                    {
                        Helper.Print(printer, slip);
                    }
                }
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message, false);
            }
            PluginLog.FinishMethod(_log, $"sum is{sum}, orderId is {orderId}");
        }

        /// <summary>
        /// Prefers the operation ID from the rollback data that Pay stored. Without it, the ID
        /// comes from the context's additional data, which throws when that data reports an error
        /// or has no operation ID.
        /// </summary>
        private string GetOperationId(IPaymentDataContext context)
        {
            EventProperties eventProperties = context.GetRollbackData<EventProperties>();
            PluginLog.DebugInfo(_log, "eventProperties", eventProperties);
            if (eventProperties != null)
            {
                PluginLog.FinishMethod(_log, "operationID " + eventProperties.operationID);
                return eventProperties.operationID;
            }

            PaymentAdditionalData paymentAdditionalData = PaymentAdditionalData.Create(context);
            PluginLog.DebugInfo(_log, "paymentAdditionalData", paymentAdditionalData);
            if (paymentAdditionalData.Error != null)
            {
                PluginLog.DebugError(_log, "paymentAdditionalData.Error", paymentAdditionalData.Error);
                throw new PaymentActionFailedException(paymentAdditionalData.Error, false);
            }

            if (paymentAdditionalData.OperationID == null)
            {
                PluginLog.DebugError(_log, "It is not possible to make a refund without a transaction number.");
                throw new PaymentActionFailedException(Resource.Resource.NotPossibleToMakeARefundWithoutATransactionId, false);
            }
            return paymentAdditionalData.OperationID;
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginLog.StartMethod(_log, $"sum is {sum}, order.Id is {orderId}, paymentTypeId is {paymentTypeId},transactionId is {transactionId}");
            // Passes a null view manager. ReturnPayment never uses it, so the silent refund
            // behaves like the normal one.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
            PluginLog.FinishMethod(_log, "");
        }
    }
}
