/*
 * Turns terminal receipt text into a receipt slip document and prints it. Each plain line becomes
 * a left-aligned element. Lines starting with a backslash are control codes, and only "\cl" is
 * acted on, as a page cut.
 */
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.ECRXConnectGE.Extensions;
using System;
using System.Xml.Linq;

namespace Resto.Front.Api.ECRXConnectGE.Service.Project
{
    public class Helper
    {
        public static void Print(IReceiptPrinter printer, string receipt)
        {
            PluginContext.Log.StartMethod("receipt is", receipt);
            var xElement = new XElement("doc");
            try
            {
               
               // The text is split on '\n' only, so a trailing '\r' stays in each row. For
               // example, "A\n\cl\nB" gives left A, pagecut, left B.
               foreach (var row in receipt.Split('\n'))
                {
                    if (row.StartsWith("\\"))
                    {
                        if (row.StartsWith("\\cl"))
                            xElement.Add(new XElement("pagecut"));
                    }
                    else
                    {
                        xElement.Add(new XElement("left", row));
                    }
                }
                 printer.Print(new ReceiptSlip() { Doc = xElement });
            }
            catch (Exception ex)
            {
                // A printing failure is logged and not rethrown, so the caller goes on to the next
                // receipt.
                PluginContext.Log.Error(ex.ToString());
            }
            PluginContext.Log.FinishMethod(string.Empty);
        }
    }
}
