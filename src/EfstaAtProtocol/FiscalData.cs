/*
 * Models the fiscal block read from JSON for a completed transaction, with its list of named tags.
 * Newtonsoft fills these internal properties from the key given in each attribute, or from the
 * property name where the attribute gives none, as for Payload and Signature.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaAt.EfstaAtProtocol {
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated by Json deserializer")]
    internal sealed class FiscalData {
        [JsonProperty]
        internal string Payload { get; set; }

        [JsonProperty]
        internal string Signature { get; set; }

        [JsonProperty("ID")]
        internal int ID { get; set; }

        [JsonProperty("D")]
        internal DateTime DateTime { get; set; }

        /// <summary>
        /// Read as an int here, while SimpleReceipt sends its DN as a string.
        /// </summary>
        [JsonProperty("DN")]
        internal int DocumentNumber { get; set; }

        [JsonProperty("FN")]
        internal string FiscalNumber { get; set; }

        [JsonProperty("OKP")]
        internal string VerificationCode { get; set; }

        [JsonProperty("Code")]
        internal string QrCode { get; set; }

        [JsonProperty("Tag")]
        internal List<FiscalTag> FiscalTag { get; set; }
    }

    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated by Json deserializer")]
    internal sealed class FiscalTag {
        [JsonProperty]
        internal string Name { get; set; }

        [JsonProperty]
        internal string Value { get; set; }

        [JsonProperty]
        internal string Label { get; set; }
    }
}
