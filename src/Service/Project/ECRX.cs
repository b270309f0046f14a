/*
 * Drives a card terminal over an HTTP JSON API. Each public operation first opens a session
 * (openpos) to get a bearer token. Payment, Refund and CloseDay then start a background task that
 * polls getevent about once a second and reacts to terminal events, while the calling thread posts
 * commands to executeposcmd. The poller and the caller share the state field, the more_events and
 * active flags and the receipt list through closures. The caller waits for stale events to drain
 * before it sends a command. A finally block then waits for draining again, hands back the
 * collected receipts and closes the session.
 */
using Newtonsoft.Json;
using Resto.Front.Api.ECRXConnectGE.Enum;
using Resto.Front.Api.ECRXConnectGE.Extensions;
using Resto.Front.Api.ECRXConnectGE.Model;
using Resto.Front.Api.ECRXConnectGE.Properties;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.ECRXConnectGE.Service.Project
{
    public class ECRX
    {
        private string server;

        private int port;

        private int version;

        /// <summary>
        /// Sent as currencyCode in AUTHORIZE and REFUND.
        /// </summary>
        private string currency;

        /// <summary>
        /// Sent as the display language in UNLOCKDEVICE.
        /// </summary>
        private string language;

        /// <summary>
        /// Current protocol step. Both the polling task and the calling thread write it, and Wait
        /// reads it to decide when a transaction has finished.
        /// </summary>
        private State state;

        /// <summary>
        /// Set only by a successful OpenPos. Once it is non-empty, Get and Post send it as a Bearer
        /// Authorization header.
        /// </summary>
        private string token;

        /// <summary>
        /// Sent as posId in UNLOCKDEVICE. It is built once per instance from two settings and the
        /// host application version.
        /// </summary>
        private readonly string _ecrVersion = $"{Settings.Default.CompanyName}-{Settings.Default.BankName}-{PluginContext.Integration.GetApplicationVersion()}";
        /// <summary>
        /// Every poller checks this token at the top of each iteration and also hands it to
        /// Task.Run.
        /// </summary>
        private CancellationTokenSource source = new CancellationTokenSource();

        public ECRX(string server, int port, int version, string currency, string language)
        {
            this.server = server;
            this.port = port;
            this.version = version;
            this.currency = currency;
            this.language = language;
            // Payment moves the state to Unlock and Refund moves it to OnCard before they send
            // UNLOCKDEVICE.
            state = State.New;
        }

        /// <summary>
        /// Checks state every 100 ms and returns when it reaches OnTrnStatus, OnCardRemove or
        /// ONKBD, or when WaitingTimeInSeconds runs out. The caller cannot tell which case happened
        /// and relies on transaction_result instead. With a 60-second setting and no terminal
        /// event, the loop runs about 600 times.
        /// </summary>
        private void Wait()
        {
            PluginContext.Log.StartMethod(string.Empty);
            DateTime localDateTime = DateTime.Now;
            while (DateTime.Now.Subtract(localDateTime).TotalSeconds < Settings.Default.WaitingTimeInSeconds)
            {

                try
                {
                    if (state == State.OnTrnStatus)
                        return;
                    if (state == State.OnCardRemove)
                        return;
                    if (state == State.ONKBD)
                        return;
                }
                finally
                {
                    Thread.Sleep(100);
                    PluginContext.Log.FinishMethod(string.Empty);
                }
            }
        }

        /// <summary>
        /// Returns the ONTRNSTATUS properties, or null when the session cannot be opened, an
        /// exception is caught, or no status arrives before Wait returns. receipts stays null only
        /// when OpenPos fails; otherwise it is the collected list, which may be empty.
        /// </summary>
        public EventProperties Payment(decimal sum, out List<string> receipts)
        {
            PluginContext.Log.StartMethod(string.Empty);
            receipts = null;
            if (!OpenPos())
            {
                return null;
            }

            List<string> _receipts = new List<string>();
            // more_events stays true while the terminal keeps returning named events, and both
            // wait loops block on it. active keeps the poller running after the first drain, until
            // the finally block clears it.
            var more_events = true;
            var active = true;
            try
            {
                EventProperties transaction_result = null;
                Task.Run(() =>
                {
                    // After active is cleared, the loop still runs until an event response carries
                    // no name, so late events are still read.
                    while (active || more_events)
                    {
                        source.Token.ThrowIfCancellationRequested();
                        try
                        {
                            var dataGet = Get($@"http://{server}:{port}/v{version}/getevent");

                            // An empty or failed GET ends the poller. more_events is cleared so that
                            // the waits on it below still finish.
                            if (string.IsNullOrEmpty(dataGet)) { more_events = false; break; }

                            var resultEvent = JsonConvert.DeserializeObject<EventAnswer>(dataGet);
                            if (string.IsNullOrEmpty(resultEvent?.eventName))
                            {
                                more_events = false;
                                continue;
                            }
                            more_events = true;
                            switch (resultEvent.eventName)
                            {
                                // A card is handled only after the caller has set Unlock, so an
                                // ONCARD left over from before the unlock is ignored.
                                // allowAuthorize decides between authorizing the sum and asking
                                // the terminal to eject the card.
                                case "ONCARD":
                                    if (state != State.Unlock)
                                        break;
                                    state = State.OnCard;
                                    if (resultEvent.properties.allowAuthorize)
                                        Authorize(sum);
                                    else
                                        RemoveCard();
                                    break;
                                // A card removal counts only after a card was accepted, and it
                                // ends Wait with no result.
                                case "ONCARDREMOVE":
                                    if (state != State.OnCard)
                                        break;
                                    state = State.OnCardRemove;
                                    break;
                                // The result is captured only from the first status that arrives
                                // while in OnCard. Once a result exists, every later ONTRNSTATUS
                                // sends CLOSEDOC again for the same document and operation.
                                case "ONTRNSTATUS":
                                    if (state == State.OnCard)
                                    {
                                        transaction_result = resultEvent.properties;
                                        state = State.OnTrnStatus;
                                    }

                                    if (transaction_result != null)
                                        CloseDoc(transaction_result.documentNr, transaction_result.operationID);
                                    break;
                                // Receipt texts are kept in arrival order, with a 1 s pause added
                                // to the loop's own 1 s delay.
                                case "ONPRINT":
                                    _receipts.Add(resultEvent.properties.receiptText);
                                    Thread.Sleep(1000);
                                    break;
                                // This sets the state whatever it was before, so Wait returns even
                                // when no transaction result has been captured.
                                case "ONKBD":
                                    state = State.ONKBD;
                                    break;
                                default:
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error(ex.ToString());
                        }

                        finally
                        {
                            Thread.Sleep(1000);
                        }
                    }
                }, source.Token);
                // This blocks until the terminal has no queued events, so events from earlier
                // activity are consumed before the device is unlocked.
                while (more_events)
                {
                    Thread.Sleep(100);
                }
                // The state must be Unlock before UNLOCKDEVICE is sent, because the poller may see
                // ONCARD right after the command and would otherwise ignore it.
                state = State.Unlock;
                Unlock(sum);
                PluginContext.Log.DebugInfo("Wait");
                Wait();
                PluginContext.Log.FinishMethod("Wait finish, rtransaction_result is", transaction_result);
                return transaction_result;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                return null;
            }
            finally
            {
                // Waits again until the event queue is empty, so receipts printed after the status
                // (ONPRINT) are in the list before it is handed back.
                while (more_events)
                {
                    Thread.Sleep(100);
                }
                receipts = _receipts;
                // Clearing active lets the poller stop at the next unnamed event. LOCKDEVICE and
                // then closepos end the session.
                active = false;
                LockDevice();
                ClosePos();
            }
        }

        /// <summary>
        /// Locks the terminal with an empty idle text. The response is ignored.
        /// </summary>
        private void LockDevice()
        {
            Post($@"http://{server}:{port}/v{version}/executeposcmd", new
            {
                command = "LOCKDEVICE",
                properties = new { idleText = "" }
            });
        }

        /// <summary>
        /// Refund by voiding the original operation. The REFUND command is not used on this path.
        /// </summary>
        public EventProperties Refund(decimal sum, string operationId, out List<string> receipts)
        {
            PluginContext.Log.StartMethod(string.Empty);
            receipts = null;
            if (!OpenPos())
            {
                return null;
            }

            List<string> _receipts = new List<string>();
            // The flags play the same roles as in Payment.
            var more_events = true;
            var active = true;

            try
            {
                EventProperties transaction_result = null;
                Task.Run(() =>
                {
                    while (active || more_events)
                    {
                        source.Token.ThrowIfCancellationRequested();
                        try
                        {
                            var dataGet = Get($@"http://{server}:{port}/v{version}/getevent");

                            // Unlike Payment, an empty response retries after a 1 s delay instead
                            // of stopping the poller. more_events is cleared so that the waits on it
                            // below still finish.
                            if (string.IsNullOrEmpty(dataGet)) { more_events = false; continue; }

                            var resultEvent = JsonConvert.DeserializeObject<EventAnswer>(dataGet);
                            if (string.IsNullOrEmpty(resultEvent?.eventName))
                            {
                                more_events = false;
                                continue;
                            }
                            more_events = true;
                            switch (resultEvent.eventName)
                            {
                                // A result is accepted only while in OnCard, and the caller sets
                                // that state before sending VOID. This path sends no CLOSEDOC.
                                case "ONTRNSTATUS":
                                    if (state == State.OnCard)
                                    {
                                        state = State.OnTrnStatus;
                                        transaction_result = resultEvent.properties;
                                    }
                                    break;
                                // After a status has been captured, the first receipt that follows
                                // ends the poller entirely. Only receipts up to that one are
                                // collected, and clearing more_events releases the wait in
                                // finally.
                                case "ONPRINT":
                                    _receipts.Add(resultEvent.properties.receiptText);
                                    Thread.Sleep(1000);
                                    if (state == State.OnTrnStatus)
                                    {
                                        more_events = false;
                                        return;
                                    }
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error(ex.ToString());
                        }

                        finally
                        {
                            Thread.Sleep(1000);
                        }
                    }
                }, source.Token);
                // Drains any stale events before the void, so an old status cannot be taken as
                // this refund's result.
                while (more_events)
                {
                    Thread.Sleep(100);
                }
                // This path has no ONCARD step, so the state is set straight to OnCard to let the
                // VOID's status event be accepted.
                state = State.OnCard;
                // Unlocks with operation NOOPERATION instead of AUTHORIZE, then voids the original
                // operation.
                Unlock(sum, "NOOPERATION");
                Void(operationId);
                PluginContext.Log.DebugInfo("Wait");
                Wait();
                PluginContext.Log.FinishMethod("Wait finish transaction_result is", transaction_result);
                return transaction_result;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                return null;
            }
            finally
            {
                while (more_events)
                {
                    Thread.Sleep(100);
                }
                receipts = _receipts;
                active = false;
                LockDevice();
                ClosePos();
            }
        }
        /// <summary>
        /// Opens a session, sends CLOSEDOC for each document that has both a document number and an
        /// operation id, then closes the session. When OpenPos fails, nothing is sent.
        /// </summary>
        internal void ClosedDocument(IEnumerable<DocumentECR> documentECRs)
        {
            if (!OpenPos())
            {
                return;
            }
            foreach (var docECR in documentECRs)
            {
                if (!string.IsNullOrEmpty(docECR.DocumentNr) && !string.IsNullOrEmpty(docECR.OperationId))
                    CloseDoc(docECR.DocumentNr, docECR.OperationId);
            }
            ClosePos();
        }
        /// <summary>
        /// Sends REFUND for the sum against the original RRN, with a fresh document number. The
        /// response is ignored.
        /// </summary>
        private void Refund(decimal sum, string rrn)
        {
            Post($@"http://{server}:{port}/v{version}/executeposcmd", new
            {
                command = "REFUND",
                properties = new
                {
                    amount = (int)(sum * 100),
                    currencyCode = currency,
                    docNumber = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 30),
                    originalRRN = rrn
                }
            });
        }

        /// <summary>
        /// The amount goes in minor units and is truncated: 12.345 becomes 1234. docNumber takes
        /// the GUID's 32 hex digits without dashes and keeps the first 30.
        /// </summary>
        private void Authorize(decimal sum)
        {
            Post($@"http://{server}:{port}/v{version}/executeposcmd", new
            {
                command = "AUTHORIZE",
                properties = new
                {
                    amount = (int)(sum * 100),
                    currencyCode = currency,
                    docNumber = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 30)
                }
            });
        }

        /// <summary>
        /// Asks the terminal to eject the card. It is sent when ONCARD does not allow
        /// authorization.
        /// </summary>
        private void RemoveCard()
        {
            Post($@"http://{server}:{port}/v{version}/executeposcmd", new
            {
                command = "REMOVECARD",
                properties = new { }
            });
        }

        /// <summary>
        /// Ends the session. The response is ignored and the stored token is kept.
        /// </summary>
        private void ClosePos()
        {
            Post($@"http://{server}:{port}/v{version}/closepos", new { });
        }

        /// <summary>
        /// Voids an earlier operation by its id. The response is parsed into Result only so it can
        /// be logged.
        /// </summary>
        public void Void(string operation)
        {
            var dataPost = Post($@"http://{server}:{port}/v{version}/executeposcmd", new
            {
                command = "VOID",
                properties = new
                {
                    originalOperationId = operation
                }
            });
            var r = JsonConvert.DeserializeObject<Result>(dataPost);
            PluginContext.Log.DebugInfo("dataVoid is", r);
        }

        /// <summary>
        /// Closes one document for one operation id. The id is wrapped in the single-element
        /// operationIds array the command expects.
        /// </summary>
        private void CloseDoc(string doc, string operation)
        {
            Post($@"http://{server}:{port}/v{version}/executeposcmd", new
            {
                command = "CLOSEDOC",
                properties = new
                {
                    documentNr = doc,
                    operationIds = new string[] { operation }
                }
            });
        }

        /// <summary>
        /// Unlocks the terminal for the given operation, AUTHORIZE by default, with the amount in
        /// minor units, a fixed prompt text, the display language and _ecrVersion as posId.
        /// </summary>
        private void Unlock(decimal sum, string operation = "AUTHORIZE")
        {
            Post($@"http://{server}:{port}/v{version}/executeposcmd", new
            {
                command = "UNLOCKDEVICE",
                properties = new
                {
                    operation = operation,
                    amount = (int)(sum * 100),
                    infoText = "Insert Card",
                    language = language,
                    posId = _ecrVersion
                }
            });
        }

        /// <summary>
        /// Returns true only when the response holds a non-empty accessToken, which is then stored
        /// for later requests. An empty or failed Post, or a response without a token, returns
        /// false and leaves the token unchanged.
        /// </summary>
        private bool OpenPos()
        {
            var data = Post($@"http://{server}:{port}/v{version}/openpos", new
            {
                posId = "test"
            });


            if (string.IsNullOrEmpty(data))
            {
                return false;
            }

            var ret = JsonConvert.DeserializeObject<TokenAnswer>(data);
            if (!string.IsNullOrEmpty(ret?.accessToken))
            {
                token = ret.accessToken;
                return true;
            }

            return false;
        }
        /// <summary>
        /// Creates a new WebClient on every call and returns the body as UTF-8 text. Any exception,
        /// including an HTTP error status, is logged and turns into null.
        /// </summary>
        private string Get(string url)
        {
            try
            {
                WebClient client = new WebClient();
                PluginContext.Log.Info(url);
                if (!string.IsNullOrEmpty(token))
                    client.Headers.Add("Authorization", "Bearer " + token);
                client.Headers.Add("Content-Type", "application/json");
                client.Encoding = Encoding.UTF8;
                var returnString = client.DownloadString(url);
                PluginContext.Log.Info(returnString);
                return returnString;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Json.NET keeps the anonymous object's property names as written, for example
        /// {"command":"LOCKDEVICE","properties":{"idleText":""}}. As in Get, any exception is
        /// logged and returns null.
        /// </summary>
        private string Post(string url, object request)
        {
            try
            {
                WebClient client = new WebClient();
                PluginContext.Log.Info(url);
                if (!string.IsNullOrEmpty(token))
                    client.Headers.Add("Authorization", "Bearer " + token);
                client.Headers.Add("Content-Type", "application/json");
                client.Encoding = Encoding.UTF8;
                var json = JsonConvert.SerializeObject(request);
                PluginContext.Log.Info(json);
                var returnString = client.UploadString(url, json);
                PluginContext.Log.Info(returnString);
                return returnString;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Sends the given command, which ReportManager sets to PRINTTOTALS or CLOSEDAY, and
        /// collects every ONPRINT receipt. receipts stays null only when OpenPos fails. This path
        /// does not unlock or lock the device.
        /// </summary>
        public void CloseDay(out List<string> receipts, string method = "CLOSEDAY")
        {
            PluginContext.Log.Info("CloseDay");
            receipts = null;

            if (!OpenPos())
            {
                return;
            }

            List<string> _receipts = new List<string>();
            var more_events = true;
            var active = true;

            try
            {
                Task.Run(() =>
                {
                    while (active || more_events)
                    {
                        source.Token.ThrowIfCancellationRequested();
                        try
                        {
                            var dataGet = Get($@"http://{server}:{port}/v{version}/getevent");

                            // An empty or failed GET stops this poller, and the cleared flag lets
                            // both waits finish.
                            if (string.IsNullOrEmpty(dataGet)) { more_events = false; break; }

                            var resultEvent = JsonConvert.DeserializeObject<EventAnswer>(dataGet);
                            if (string.IsNullOrEmpty(resultEvent?.eventName))
                            {
                                more_events = false;
                                continue;
                            }
                            more_events = true;
                            switch (resultEvent.eventName)
                            {
                                case "ONPRINT":
                                    _receipts.Add(resultEvent.properties.receiptText);
                                    break;
                                default:
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error(ex.ToString());
                        }

                        finally
                        {
                            Thread.Sleep(1000);
                        }
                    }
                }, source.Token);
                while (more_events)
                {
                    Thread.Sleep(100);
                }

                Post($@"http://{server}:{port}/v{version}/executeposcmd", new
                {
                    command = method,
                    properties = new { }
                });
                // The poller keeps collecting receipts during this fixed 15-second pause, and the
                // finally block then waits for the queue to drain.
                Thread.Sleep(15000);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());

            }
            finally
            {
                while (more_events)
                {
                    Thread.Sleep(100);
                }
                receipts = _receipts;
                active = false;                
                ClosePos();
            }
        }
    }
}
