/*
 * Sends payment, refund, print and terminal-status requests to a PayX CloudLink web service and
 * turns the replies into IbisResponse objects. Each public operation builds a request model and
 * passes it to ExecutePostRequest, which adds a freshly encrypted x-api-key header, and then to
 * Execute, which posts to BaseUrl plus the function name. WaitForStatusComplete polls
 * getTerminalData in a loop until the terminal reports an outcome, the worker is cancelled or the
 * timeout runs out, raising log, status and receipt events as it goes. Settings are copied once in
 * the constructor, and Initialise checks them and reports every missing value in one message.
 */
namespace WelraRix.Eftpos.PayXCloudLink
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using HtmlAgilityPack;
    using Newtonsoft.Json;
    using Extensions;
    using RestSharp;
    using HtmlDocument = HtmlAgilityPack.HtmlDocument;
    using Models;
    using PayX = Models.PayX;
    using WelraRix.Eftpos.Base;
    using static PayXCloudLinkController;

     class PayXCloudLinkApi
    {
        public enum eReceiptType
        {
            NotSet,
            MerchantCopyWithSig,
            CustomerCopy,
            MerchantCopy
        };

        public enum eDuplicateReceiptText
        {
            NoDuplicateText,
            DuplicateReceiptText
        }

        /// <summary>
        /// Amounts are multiplied by 100 before formatting, so they are sent as whole cents with no
        /// decimal point, e.g. 12.34 becomes 1234.00 and then "1234".
        /// </summary>
        private const string Format_Money = "F0";

        /// <summary>
        /// Subscribers receive log lines, on-screen status text and receipts; each event is only
        /// raised when at least one handler is attached.
        /// </summary>
        public event EventHandler<TextEventArgs> LogEvent;
        public event EventHandler<TextEventArgs> StatusUpdateEvent;
        public event EventHandler<PrintReceiptEventArgs> PrintReceiptEvent;


        /// <summary>
        /// Every setting below is assigned only in the constructor and never changed afterwards.
        /// </summary>
        private string BaseUrl { get; set; }
        private string TillName { get; set; }
        private string IbisSystemCode { get; set; }
        private string ApiKey { get; set; }
        private string UniqueTerminalId { get; set; }
        private string PaymentMediaCode { get; set; }
        /// <summary>
        /// Used as a limit in whole seconds, measured from the start of WaitForStatusComplete, and
        /// only once polling has switched its timeout on.
        /// </summary>
        private int MaxWaitPollSeconds { get; set; }
        private int PollIntervalMs { get; set; }
        private string MerchantId { get; set; }
        /// <summary>
        /// Passed on with every receipt event and also decides whether ExtractReceiptText returns
        /// the raw HTML or converts it to tab-separated text.
        /// </summary>
        private bool PrintOnTerminal { get; set; }

        /// <summary>
        /// Tags the receipt with PrintOnTerminal so handlers can tell where it should be printed.
        /// </summary>
        protected virtual void OnPrintReceipt(string receiptText, bool isRecovery)
        {
            var e = new PrintReceiptEventArgs(receiptText, PrintOnTerminal, isRecovery);
            PrintReceiptEvent?.Invoke(this, e);
        }

        /// <summary>
        /// Log messages fill only the first text slot of TextEventArgs; the second slot is left
        /// empty and is used by status updates for the PayX text.
        /// </summary>
        protected virtual void OnLog(string text, bool isRecovery)
        {
            var e = new TextEventArgs(text, "", isRecovery);
            LogEvent?.Invoke(this, e);
        }

        protected virtual void OnStatusUpdate(CheckStatusArgs args)
        {
            var e = new TextEventArgs(args.IbisText, args.PayXText, args.IsRecovery);
            StatusUpdateEvent?.Invoke(this, e);
        }

        /// <summary>
        /// Nothing is validated here; call Initialise before any request to find missing or
        /// malformed settings.
        /// </summary>
        public PayXCloudLinkApi(string baseUrl, EftposControllerBase.SettingsObj settings)
        {
            BaseUrl = baseUrl;
            TillName = settings.TillName;
            ApiKey = settings.ApiKey;
            UniqueTerminalId = settings.TerminalId;
            PaymentMediaCode = settings.PaymentMedia;
            MaxWaitPollSeconds = settings.MaxWaitPollSeconds;
            PollIntervalMs = settings.PollIntervalMs;
            MerchantId = settings.MerchantId;
            PrintOnTerminal = settings.PrintOnTerminal;
        }

        /// <summary>
        /// Returns null and sets errorMsg on failure; on success errorMsg is null and the raw
        /// response is returned unparsed.
        /// </summary>
        private IbisResponse DoLogin(bool isRecovery,out string errorMsg)
        {
            try
            {
                var request = new PayX.LoginRequest
                {
                    serialNumber = UniqueTerminalId,
                    merchant = MerchantId,
                };

                var response = ExecutePostRequest(request, "login", isRecovery);
                if (response.HasError == true)
                {
                    errorMsg = response.ErrorMsg;
                    return null;
                }
                errorMsg = null;
                return response;
            }
            catch (Exception ex)
            {
                errorMsg = $"Unexpected error :{ex.GetBaseException().Message}";
                return null;
            }
        }

        private IbisResponse DoMerchantList(bool isRecovery, out string errorMsg)
        {
            try
            {
                // The merchant list call reuses the login request shape, sending the same serial
                // number and merchant.
                var request = new PayX.LoginRequest
                {
                    serialNumber = UniqueTerminalId,
                    merchant = MerchantId,
                };

                var response = ExecutePostRequest(request, "merchantList", isRecovery);
                if (response.HasError == true)
                {
                    errorMsg = response.ErrorMsg;
                    return null;
                }
                errorMsg = null;
                return response;
            }
            catch (Exception ex)
            {
                errorMsg = $"Unexpected error :{ex.GetBaseException().Message}";
                return null;
            }
        }

        /// <summary>
        /// Never throws: transport, HTTP and parsing failures all come back as a
        /// TerminalDataResponse carrying an error message, which the polling loop reads through
        /// HasError.
        /// </summary>
        private PayX.TerminalDataResponse GetTerminalData(string txnRef, bool isRecovery)
        {
            try
            {
                var request = new PayX.TerminalDataRequest
                {
                    serialNumber = UniqueTerminalId,
                    transId = txnRef,
                };

                var response = ExecutePostRequest(request, "getTerminalData", isRecovery);

                if (response.HasError == true)
                {
                    var r = new PayX.TerminalDataResponse();
                    r.SetErrMessage(response.ErrorMsg);
                    return r;
                }

                return JsonConvert.DeserializeObject<PayX.TerminalDataResponse>(response.RawJsonResponse);
            }
            catch (Exception ex)
            {
                var r = new PayX.TerminalDataResponse();
                r.SetErrMessage("Unexpected error :" + ex.GetBaseException().Message);
                return r;
            }
        }

        /// <summary>
        /// A refund carries no surcharge, and its requests are always logged as non-recovery.
        /// </summary>
        public IbisResponse Refund(decimal refundAmount, string txnRef, int ibisSaleId)
        {
            try
            {
                var request = new PayX.PaymentRequest()
                {
                    serialNumber = UniqueTerminalId,
                    amount = (refundAmount * 100).ToString(Format_Money),
                    transId = txnRef,
                    paymentMedia = PaymentMediaCode,
                    audio = false,
                    merchant = MerchantId
                };

                // Only posts the refund; the outcome has to be read separately by polling the
                // terminal data.
                return ExecutePostRequest(request, "refund", false);
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(ex, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Purchase and surcharge are sent as separate cent values, and the request is logged as
        /// non-recovery.
        /// </summary>
        public IbisResponse Purchase(decimal purchaseAmount, decimal cashoutAmount, decimal surchargeAmount,
            string txnRef,
            int ibisSaleId)
        {
            try
            {
                var request = new PayX.PaymentRequest
                {
                    serialNumber = UniqueTerminalId,
                    amount = (purchaseAmount * 100).ToString(Format_Money),
                    transId = txnRef,
                    surcharge = (surchargeAmount * 100).ToString(Format_Money),
                    paymentMedia = PaymentMediaCode,
                    audio = false,
                    merchant = MerchantId
                };

                return ExecutePostRequest(request, "payment", false);
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(ex, HttpStatusCode.InternalServerError);
            }
        }

        

        public IbisResponse Print(string printData, bool isRecovery)
        {
            try
            {
                var request = new PayX.PrintRequest
                {
                    serialNumber = UniqueTerminalId ,
                    printData=printData,
                };

                return ExecutePostRequest(request, "print", isRecovery);
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(ex, HttpStatusCode.InternalServerError);
            }
        }


        /// <summary>
        /// Collects every problem instead of stopping at the first one, so a single message lists
        /// all missing settings.
        /// </summary>
        public bool Initialise(out string errorMsg)
        {
            try
            {
                var errors = new StringBuilder();
                if (string.IsNullOrWhiteSpace(BaseUrl))
                {
                    errors.AppendLine("The url for the PayX CloudLink api has not been specified.");
                }
                else if (!IsValidBaseUrl())
                {
                    errors.AppendLine($"The url for PayX CloudLink ({BaseUrl}) appears to be invalid.");
                }

                if (string.IsNullOrWhiteSpace(ApiKey))
                {
                    errors.AppendLine("The key for the PayX CloudLink api has not been specified.");
                }

                if (string.IsNullOrWhiteSpace(UniqueTerminalId))
                {
                    errors.AppendLine("The serial number for the terminal that is being used has not been specified.");
                }

                if (string.IsNullOrWhiteSpace(PaymentMediaCode))
                {
                    errors.AppendLine("The payment media code for the terminal that is being used has not been specified.");
                }
                if (string.IsNullOrWhiteSpace(MerchantId))
                {
                    errors.AppendLine("The Merchant Id for the terminal that is being used has not been specified.");
                }

                // Only a value of zero counts as unspecified here.
                if (MaxWaitPollSeconds == 0)
                {
                    errors.AppendLine("The maximum number of seconds to wait for a response has not been specified.");
                }
                if (PollIntervalMs == 0)
                {
                    errors.AppendLine("The number of milliseconds between each poll to check the response has not been specified.");
                }

               
                if (errors.Length>0 )
                {
                    // The heading is added only once problems have been found, and it goes in
                    // front of the whole list.
                    errors.Insert(0, "The following issues were found with the settings:"+Environment.NewLine);
                    errorMsg = errors.ToString();
                    return false;
                }

                errorMsg = "";
                return true;
            }
            catch (Exception ex)
            {
                errorMsg = $"An unexpected error occurred when initialising:{Environment.NewLine}{ex.GetBaseException().Message}";
                return false;
            }
        }

        /// <summary>
        /// Built from the running assembly's version number with a fixed prefix.
        /// </summary>
        public string VersionInfo => "IBIS-PAYX-" + Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// True only for an absolute http or https address; a relative path or any other scheme
        /// gives false.
        /// </summary>
        public bool IsValidBaseUrl()
        {
            return Uri.TryCreate(BaseUrl, UriKind.Absolute, out Uri uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }


        /// <summary>
        /// Runs on the caller's thread and blocks between polls, so it is meant for a
        /// BackgroundWorker. Checking for cancellation at the top of each pass lets the user
        /// abandon the wait.
        /// </summary>
        public IbisResponse WaitForStatusComplete(BackgroundWorker bw, CheckStatusArgs argument)
        {
            var watch = Stopwatch.StartNew();
            var keepTrying = true;
            var dotCount = 0;
            // One response object is built up across all passes, so text from earlier polls stays
            // in it until it is overwritten.
            var response = new IbisResponse {IbisTxnRef = argument.IbisTxnRef};

            string prevReceiptText = "";
            // The first check waits one poll interval so the terminal has time to take up the
            // transaction.
            Thread.Sleep(PollIntervalMs);
            while (keepTrying)
            {
                if (bw != null && bw.CancellationPending)
                {
                    // The cancelled response is a new object and does not carry the transaction
                    // reference.
                    return new IbisResponse { Cancelled = true }; //User cancelled out of the screen. Transaction abandoned 
                }

                OnLog("In polling loop.Calling GetTerminalData",argument.IsRecovery);
                var terminalResult = GetTerminalData(argument.IbisTxnRef, argument.IsRecovery);
                response.IsTransactionComplete = terminalResult.IsComplete;
                response.IsRecovery = argument.IsRecovery;
                OnLog(JsonConvert.SerializeObject(terminalResult),argument.IsRecovery);

                var statusMessage = terminalResult?.data?.Response?.Transaction?.ResponseText;
                var statusText = terminalResult?.data?.Response?.StatusText;
                if (terminalResult.IsComplete)
                {
                    //Is the eftpos terminal  in the Completed state OR TJ (in which Response now contains transaction outcome)
                    response.TransactionResponse = "Status: " + terminalResult.status+" "+ statusMessage;

                    var txnFoundRef = terminalResult?.data?.SessionId;
                    // A completed result for a different session means the terminal is reporting
                    // another transaction. The timeout is switched on so the search cannot run
                    // forever.
                    if (txnFoundRef!=argument.IbisTxnRef )
                    {
                        OnLog("Transactionfound ("+txnFoundRef + ") does not match the transaction we are looking for "+ argument.IbisTxnRef, argument.IsRecovery);
                        ShowStatus(response, "Trying to retrieve transaction: "+ argument.IbisTxnRef +". Currently not found.");
                        OnLog("Setting timeout on and continuing to call in loop.", argument.IsRecovery);
                        argument.UseTimeout = true;
                    }
                    else
                    {
                        var success = terminalResult?.data?.Response?.Transaction?.Success;
                        // The terminal reports completion before the success flag is filled in, so
                        // a blank flag means poll again.
                        if (string.IsNullOrWhiteSpace(success))
                        {
                            OnLog("Status is 1 or 7 but success not set",argument.IsRecovery);
                            ShowStatus(response,null);
                            keepTrying = true; //Keep trying until success is set
                        }
                        else
                        {
                            // Only a success value that converts to 1 counts as approved. Any
                            // other value marks the transaction as failed and copies the status
                            // line into ErrorMsg.
                            if (success._Int()==1)
                            {
                                response.IsTransactionSuccessful=true;
                            }
                            else
                            {
                                response.IsTransactionSuccessful = false;
                                response.ErrorMsg= Environment.NewLine+" " + response.TransactionResponse;
                            }


                            response.CardName = terminalResult?.data?.Response?.Transaction?.lszCardLogo._Trim();
                            response.ProviderTxnRef = $"TRAN {terminalResult?.data?.Response?.Transaction?.lszSTAN}";
                            // Converted to plain text unless PrintOnTerminal is set, in which case
                            // the HTML is kept.
                            response.ReceiptText = ExtractReceiptText(terminalResult?.data?.Response?.Transaction?.ReceiptData);
                            response.PrintOnTerminal = PrintOnTerminal;
                            OnLog($"Response is Complete.Elapsed ms:{watch.Elapsed.TotalMilliseconds}",argument.IsRecovery);
                            ShowStatus(response,null);
                            // This break is the only way out with a settled outcome; the other
                            // exits are the unresponsive-terminal break and the timeout.
                            break;
                        }
                    }
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(response.ReceiptText) && response.ReceiptText != prevReceiptText)
                    {
                        prevReceiptText = response.ReceiptText;
                        OnPrintReceipt(response.ReceiptText,argument.IsRecovery);
                    }


                    if (terminalResult.HasError)
                    {
                        response.TransactionResponse = $"Current Response : {terminalResult?.data?.Response?.ErrMessage} {statusMessage} {statusText} (StatusCode:{terminalResult?.data?.Response?.StatusCode})";
                        // An unresponsive terminal ends polling at once, whether or not the
                        // timeout is on.
                        if (terminalResult.IsUnresponsiveStatusCode)
                        {
                            response.TransactionResponse += Environment.NewLine+Environment.NewLine+"Please contact your eftpos provider as the terminal has become unresponsive.";
                            keepTrying = false; //exit the polling loop
                            break;
                        }

                        keepTrying = true;//Keep trying until the outcome is known
                        // After the first error the loop becomes time-limited, and it stays that
                        // way for the rest of this call because the flag is stored on the
                        // argument.
                        argument.UseTimeout = true;
                    }
                    else //no errors. Keep polling.
                    {
                        keepTrying = true;
                    }
                }

                // Until UseTimeout is set, polling goes on for as long as the terminal reports no
                // error, and only cancellation stops it. The stopwatch runs from entry, so with a
                // limit of 60 seconds and the timeout switched on at 70 seconds, the loop ends on
                // that same pass.
                if (keepTrying && argument.UseTimeout)
                {
                    if (watch.Elapsed.TotalSeconds > MaxWaitPollSeconds)
                    {
                        ShowStatus(response,null);
                        OnLog($"Max Wait on polling of {MaxWaitPollSeconds} seconds reached.Stopping trying to retrieve the outcome",argument.IsRecovery);
                        keepTrying = false;
                    }
                }

                if (keepTrying)
                {
                    if (argument.UseTimeout)
                    {
                        // Whole seconds left, clamped at zero, e.g. a limit of 60 with 45.7
                        // seconds elapsed shows 15.
                        var remainingSeconds = MaxWaitPollSeconds - (int)watch.Elapsed.TotalSeconds;
                        if (remainingSeconds<0)
                        {
                            remainingSeconds = 0;
                        }
                        var ibisMsg =$"Transaction outcome check will stop in {remainingSeconds} seconds.";
                        ShowStatus(response, ibisMsg);
                    }
                    else
                    {
                        // The dot count runs 1 to 10 and then drops to 0, so the trailing dots
                        // animate between passes.
                        dotCount++;
                        if (dotCount>10)
                        {
                            dotCount = 0;
                        }
                        var ibisMsg = "The transaction is still in progress with an unknown outcome." + new string('.', dotCount) ;
                        response.TransactionResponse = "Status: " + terminalResult.status + " "+ statusMessage +" "+statusText +" "+ Environment.NewLine;
                        ShowStatus(response,ibisMsg);
                    }
                   

                    OnLog($"In polling loop.Outcome still pending.Sleeping thread for {PollIntervalMs} ms.",argument.IsRecovery);
                    // Sleeps only when another pass follows, so the loop exits without an extra
                    // delay.
                    Thread.Sleep(PollIntervalMs);
                }
            }

            return response;
        }
        /// <summary>
        /// Sends the local message and the latest PayX response text together, with the response's
        /// recovery flag.
        /// </summary>
        private void ShowStatus(IbisResponse response, string extraMsg=null)
        {
            var args = new CheckStatusArgs()
            {
                IbisText = extraMsg,
                PayXText = response.TransactionResponse,
                IsRecovery = response.IsRecovery
            };

            OnStatusUpdate(args);
        }

        /// <summary>
        /// Uses the innermost exception's message with a trailing newline; no transaction reference
        /// or raw JSON is set.
        /// </summary>
        private IbisResponse CreateErrorResponse(Exception ex, HttpStatusCode statusCode)
        {
            return new IbisResponse
            {
                ErrorMsg = ex.GetBaseException().Message + Environment.NewLine,
                    StatusCode = statusCode
            };
        }

        /// <summary>
        /// The header is built for every request because the encryption key depends on the current
        /// UTC minute.
        /// </summary>
        private IbisResponse ExecutePostRequest(object request, string function, bool isRecovery)
        {
            var restRequest = new RestRequest(Method.POST);
            restRequest.RequestFormat = DataFormat.Json;

            restRequest.AddHeader("x-api-key", EncryptApiKey());
            restRequest.AddJsonBody(request);

            OnLog("Executing Request:" + function,isRecovery);
            // Logs the full request body as JSON before it is sent.
            OnLog(JsonConvert.SerializeObject(request), isRecovery);

            return Execute(restRequest, function, isRecovery);
        }

        /// <summary>
        /// Creates a new RestClient for each call, aimed straight at the function's URL. Only a
        /// successful reply keeps the raw JSON; it is not parsed here.
        /// </summary>
        private IbisResponse Execute(RestRequest request, string function, bool isRecovery)
        {
            var baseUri = new Uri(BaseUrl);
            var uri = new Uri(baseUri, baseUri.AbsolutePath.TrimEnd('/') + "/" + function);

            var client = new RestClient{ BaseUrl = uri, FailOnDeserializationError = true };
            OnLog($"Calling {uri}", isRecovery);
            var response = client.Execute(request);
            // RestSharp reports success only when the request completed with a 2xx status.
            if (response.IsSuccessful)
            {
                var ibisResponse= new IbisResponse();
                ibisResponse.RawJsonResponse = response.Content;
                ibisResponse.StatusCode= response.StatusCode;
                OnLog($"StatusCode:{response.StatusCode} Raw Response :{response.Content}", isRecovery);
                return ibisResponse;
            }

            // The body of a failed reply is read as an error object. Empty content gives null and
            // the "not received" message with the transport error; content that is not JSON makes
            // this throw, which the callers' catch blocks turn into an error response.
            var errorResponse =
                JsonConvert.DeserializeObject<PayX.ErrorResponse>(
                    response.Content); 
            string errMsg;
            if (errorResponse == null)
                errMsg =
                    $"A response from PayX was not received.{Environment.NewLine}Uri:{uri}{Environment.NewLine}Error:{response.ErrorMessage}";
            else
                errMsg =
                    $"The response from PayX was not successful.{Environment.NewLine}Uri:{uri}{Environment.NewLine}Error:{errorResponse.error}.StatusCode :{response.StatusCode}({response.StatusDescription})";

            // The message is wrapped in an Exception only so that CreateErrorResponse can build
            // the response, and the HTTP status is kept on it.
            return CreateErrorResponse(new Exception(errMsg), response.StatusCode);
        }

        /*
         * Encrypts the api key for the x-api-key header with AES CBC.
         * The key and IV are the current UTC time (yyyy-MM-dd-HH-mm)
         * padded with zeros to 32 and 16 bytes.
         */
        private string EncryptApiKey()
        {
            // The key changes every minute, so the service must decode with the same UTC minute. A
            // request built just before a minute boundary and checked just after it uses a
            // different key.
            var dt = DateTime.UtcNow;
            // The timestamp is 16 characters long, so the 16-byte IV is the timestamp as it stands
            // and the 32-byte key has 16 zeros added.
            var ts = $"{dt:yyyy-MM-dd}-{dt.Hour:D2}-{dt.Minute:D2}";

            OnLog("In EncryptApiKey.",false);

            var padded32ByteTimeStampString = ts.PadRight(32, '0');
            var padded16ByteTimeStampString = ts.PadRight(16, '0');

            var padded32ByteTimeStampBytes = Encoding.UTF8.GetBytes(padded32ByteTimeStampString);
            var padded16ByteTimeStampBytes = Encoding.UTF8.GetBytes(padded16ByteTimeStampString);
            using (var aesObj = Aes.Create())
            {
                aesObj.Key = padded32ByteTimeStampBytes;
                aesObj.IV = padded16ByteTimeStampBytes;

             
                aesObj.Mode = CipherMode.CBC;
                aesObj.Padding = PaddingMode.PKCS7;

                var encryptor = aesObj.CreateEncryptor(aesObj.Key, aesObj.IV);

                var apiKeyBytes = Encoding.UTF8.GetBytes(ApiKey);

                // PKCS7 always adds padding, so a 20-byte api key encrypts to 32 bytes, which is
                // 44 Base64 characters.
                return Convert.ToBase64String(encryptor.TransformFinalBlock(apiKeyBytes, 0, apiKeyBytes.Length));
            }
        }

        /// <summary>
        /// A null receipt gives an empty string. With PrintOnTerminal set, the HTML is returned
        /// unchanged for the terminal to print.
        /// </summary>
        private String ExtractReceiptText(String htmlReceipt)
        {
            if (htmlReceipt == null)
                return "";

            if (PrintOnTerminal)
                return htmlReceipt;

            var receipt = new HtmlDocument();
            receipt.LoadHtml(htmlReceipt);

            //The receipt is HTML
            var extractedLinesBuilder = new StringBuilder();

            // Takes the text of every div inside a table cell, in document order. HtmlAgilityPack
            // returns null when nothing matches, which becomes an empty sequence and so an empty
            // receipt.
            var columnValues = receipt.DocumentNode.SelectNodes("//tr/td//div")?.ToList() ?? Enumerable.Empty<HtmlNode>();
            var rowCount = 0;
            foreach (var node in columnValues)
            {
                // Counts cells, not rows; it is used to pair cells two to a line.
                rowCount++;

                var value = HtmlEntity.DeEntitize(node.InnerText).Trim();

                extractedLinesBuilder.Append(value).Append("\t"); //separate cells with a tab

                // The count is not reset after a dashed line, so pairing can shift. For example,
                // cells A, B, C-------, D give "A B" on one line, "C-------" on the next, and D
                // then ends a line by itself as the fourth cell.
                if ((rowCount % 2) == 0 || value.Contains("-------")) //New line after the 2nd value in the row or certain lines
                    extractedLinesBuilder.AppendLine();
            }

            // Decodes any entities still left in the combined text after each cell has been
            // de-entitized.
            return WebUtility.HtmlDecode(extractedLinesBuilder.ToString());
        }
    }
}
