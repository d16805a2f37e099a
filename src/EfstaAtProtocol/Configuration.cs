using System;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.EfstaAt.Helpers;

namespace Brarovo.Front.Api.EfstaAt.EfstaAtProtocol
{
    sealed class Configuration
    {
        [JsonProperty("Cmp")]
        internal Company Company { get; set; }
        [JsonProperty("Loc")]
        internal Location Store { get; set; }
        [JsonProperty("Trm")]
        internal Terminal Terminal { get; set; }
    }

    sealed class Company
    {
        [JsonProperty("Nam", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Name { get; set; }

        /// <summary>
        /// Country code (2 alphabet symbols, "RU").
        /// </summary>
        [JsonProperty("Ctry", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Country { get; set; }

        /// <summary>
        /// Tax company id (TIN).
        /// </summary>
        [JsonProperty("TaxId", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string TaxId { get; set; }

        /// <summary>
        /// Activity code according to the Code of Activities of the Company (NAF / NACE Rev.2).
        /// </summary>
        [JsonProperty("FR_NAF", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string CodeNaf { get; set; }
    }

    sealed class Location
    {
        /// <summary>
        /// Unique location id/code (max 10 letters).
        /// Must be used in the transaction if a transaction contains a terminal id.
        /// </summary>
        [JsonProperty("TL", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string TransactionLocation { get; set; }

        /// <summary>
        /// Location address (street, ...).
        /// </summary>
        [JsonProperty("Adr", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Address { get; set; }

        /// <summary>
        /// Location post code.
        /// </summary>
        [JsonProperty("Zip", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Postcode { get; set; }

        /// <summary>
        /// Location city (Omsk).
        /// </summary>
        [JsonProperty("City", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string City { get; set; }

        /// <summary>
        /// Additional French information, which is used to identify the place SIRET.
        /// NaN - No relevance.
        /// </summary>
        [JsonProperty("FR_SIR", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string NumberSiret { get; set; }
    }

    sealed class Terminal
    {
        /// <summary>
        /// Unique transaction terminal id/code (max 10 letters).
        /// Format: [Location.TransactionLocation]_[Terminal.SerialNumber/Terminal.Code/TerminalId]
        /// Examples: FR042_1, 1_998788, 123.
        /// </summary>
        [JsonProperty("TT", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string TransactionTerminal { get; set; }

        /// <summary>
        /// Software name and version (RKeeper 10.1.8).
        /// </summary>
        [JsonProperty("SW", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string SoftwareAndVersion { get; set; }
    }

    sealed class ConfigurationCompletion
    {
        /// <summary>
        /// Fiscal memory identifier for interchangeable cash registers.
        /// </summary>
        [JsonProperty("RN_TT")]
        internal bool RN_TT { get; set; }

        [JsonProperty]
        internal Result Result { get; set; }
    }

    sealed class EfrState
    {
        [JsonProperty]
        internal string Version { get; set; }
        /// <summary>
        /// Fiscal memory identifier for interchangeable cash registers.
        /// </summary>
        [JsonProperty("RN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string RN { get; set; }
    }
}
