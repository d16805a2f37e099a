/*
 * Describes the transaction JSON that the storage keeps per order: short-keyed header fields
 * copied from a fiscal request and its response, plus both objects in full.
 * UpdatePaymentTransaction reads the Transaction property back from this JSON to extract the
 * receipt's payments.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.EfstaAt.EfstaAtProtocol;

namespace Brarovo.Front.Api.EfstaAt.LocalStorage
{
    internal sealed class TransactionInfo
    {
        /// <summary>
        /// DefaultValueHandling.Ignore leaves out null header fields when serializing, so short
        /// keys such as D appear only when set, while Result, Transaction and TransactionResponse
        /// are always written.
        /// </summary>
        [JsonProperty("D", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string DateTime { get; set; }

        [JsonProperty("TL", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string TransactionLocation { get; set; }

        [JsonProperty("TT", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string TransactionTerminal { get; set; }

        [JsonProperty("TN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string TransactionNumber { get; set; }

        [JsonProperty("FN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string FiscalNumber { get; set; }

        [JsonProperty("DT", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string DocumentType { get; set; }

        [JsonProperty("DN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string DocumentNumber { get; set; }

        [JsonProperty("Ctm", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal CustomerData CustomerData { get; set; }

        [JsonProperty("Result")]
        public Result Result { get; set; }

        [JsonProperty("Transaction")]
        public Transaction TransactionData { get; set; }

        [JsonProperty("TransactionResponse")]
        public RootTransactionCompletion TransactionResponseData { get; set; }


        public TransactionInfo()
        {
        }

        /// <summary>
        /// tra is the request and trac the response; tra.SimpleReceipt, trac.TraC and its
        /// SimpleReceipt and FiscalData must all be non-null, or a NullReferenceException is
        /// thrown.
        /// </summary>
        public TransactionInfo(Transaction tra, RootTransactionCompletion trac)
        {
            DateTime = tra.SimpleReceipt.DateTime;
            TransactionLocation = tra.SimpleReceipt.TransactionLocation;
            TransactionTerminal = tra.SimpleReceipt.TransactionTerminal;
            TransactionNumber = trac.TraC.SimpleReceipt.TransactionNumber;
            FiscalNumber = trac.TraC.SimpleReceipt.FiscalNumber;
            DocumentNumber = trac.TraC.FiscalData.DocumentNumber.ToString();
            CustomerData = tra.SimpleReceipt.CustomerData;
            Result = trac.TraC.Result;
            TransactionData = tra;
            TransactionResponseData = trac;
        }
    }
}
