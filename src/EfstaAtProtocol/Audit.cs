/*
 * Defines the audit request and completion shapes exchanged with the register endpoint, plus a
 * fixed catalogue of audit event templates. Each AuditEvent pairs a numeric code with a generic
 * title and a description text that may hold {0}-style placeholders for the description parameters
 * given to RegisterAudit, and the factory builds the Audit that is actually sent. The JsonProperty
 * attributes fix the wire names, e.g. DateTime travels as D and the sequence number as SQ.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.EfstaAt.Helpers;

namespace Brarovo.Front.Api.EfstaAt.EfstaAtProtocol
{
    /// <summary>
    /// Audit event.
    /// </summary>
    /// <remarks>
    /// There is something very similar to https://www.efsta.eu/fileadmin/tracelog/EFSTA_TraceLog_en_1_4.pdf
    /// However we don't use all of the stuff defined there and don't completly understand some of these things, e.g
    /// if we should send TraceLog.Seq for each audit, or @Seq (SeqNr sequence number) of this class,
    /// The response of POST:{base-address-efr}/register that it (sequence number) should be returned.
    /// </remarks>
    sealed class Audit : RequestBase
    {
        /// <summary>
        /// JsonProperty is what makes the JSON serializer include these internal properties;
        /// without it they would be skipped.
        /// </summary>
        [JsonProperty]
        internal int Code { get; set; }
        [JsonProperty]
        internal string Title { get; set; }
        [JsonProperty]
        internal string Dsc { get; set; }
        /// <summary>
        /// Sent under the name D and kept as a string, so its format is decided wherever it is
        /// assigned.
        /// </summary>
        [JsonProperty("D")]
        internal string DateTime { get; set; }
    }

    /// <summary>
    /// Mirrors the request wrapper: RegisterAudit sends an object with an Audit member and reads
    /// the answer back from AuditC.
    /// </summary>
    sealed class RootAuditCompletion
    {
        [JsonProperty]
        internal AuditCompletion AuditC { get; set; }
    }

    sealed class AuditCompletion
    {
        /// <summary>
        /// RegisterAudit checks only Result; the sequence number and fiscal data are deserialized
        /// but not used in this code.
        /// </summary>
        [JsonProperty("SQ")]
        internal int SequenceNumber { get; set; }
        [JsonProperty]
        internal Result Result { get; set; }
        [JsonProperty("Fis")]
        internal FiscalData FiscalData { get; set; }
    }
    
    sealed class AuditEvent // https://www.efsta.eu/fileadmin/tracelog/EFSTA_TraceLog_en_1_4.pdf (enum varName)
    {
        internal int Code { get; }
        internal string Title { get; }
        internal string Description { get; }
        internal string DateTime { get; }

        /// <summary>
        /// The constructor is private, so the static fields below are the only instances; a null
        /// title or description throws at type initialization.
        /// </summary>
        private AuditEvent(int code, string title, string description)
        {
            Code = code;
            Title = title ?? throw new ArgumentNullException(nameof(title));
            Description = description ?? throw new ArgumentNullException(nameof(description));
            // Formatted from local time with ToSortableString.
            DateTime = System.DateTime.Now.ToSortableString();
        }

        // See also IFiscalPrinterDevice.RegisterEvent method description:
        // https://www.efsta.eu/fileadmin/interface_documentation/Cash-Registers/v15/interfaces/com/efsta/oi/fiscal/IFiscalPrinterDevice.html#RegisterEvent
        // About texts:
        // https://www.efsta.eu/fileadmin/tracelog/EFSTA_TraceLog_en_1_4.pdf
        // "Custom Event ID: A value from 11 to 999 may be used" (on page 9)
        internal static readonly AuditEvent PluginStarted                = new AuditEvent(80,  "Starting up the terminal, connecting, logging in", "EFSTA Plugin Started");
        /// <summary>
        /// Start and stop codes are shared with the cash register and user events below; only the
        /// description tells them apart.
        /// </summary>
        internal static readonly AuditEvent PluginStopped                = new AuditEvent(40,  "Stopping the terminal, disconnecting, logging off", "EFSTA Plugin Stopped");

        internal static readonly AuditEvent CashRegisterStarted          = new AuditEvent(80,  "Starting up the terminal, connecting, logging in", "EFSTA Fiscal Register Started");
        internal static readonly AuditEvent CashRegisterStopped          = new AuditEvent(40,  "Stopping the terminal, disconnecting, logging off", "EFSTA Fiscal Register Stopped");
        
        /// <summary>
        /// The single placeholder takes the user information passed to RegisterAudit.
        /// </summary>
        internal static readonly AuditEvent UserLogon                    = new AuditEvent(80,  "Starting up the terminal, connecting, logging in", "User {0} Logged In");
        internal static readonly AuditEvent UserLogout                   = new AuditEvent(40,  "Stopping the terminal, disconnecting, logging off", "User {0} Logged Out");

        internal static readonly AuditEvent PrinterUnavailable           = new AuditEvent(150, "Printer unavailable", "Printer is unavailable");

        /// <summary>
        /// Arguments are expected in text order: {0} the bill number, {1} the order number.
        /// </summary>
        internal static readonly AuditEvent BillChequeDuplicate          = new AuditEvent(155, "Duplicate of a note (bill)", "Bill duplicate #{0} printed for order #{1}");
        internal static readonly AuditEvent BillChequeCanceled           = new AuditEvent(324, "Abandonment of a validated note (bill)", "Guest bill cancellation on order #{0} created on {1}");

        internal static readonly AuditEvent OrderDeleted                 = new AuditEvent(320, "Abandonment of a commercial sale (transaction) not yet recorded", "Order #{0} created on {1} deleted");
        /// <summary>
        /// Three arguments are expected: {0} and {1} describe the item, {2} is the order number.
        /// </summary>
        internal static readonly AuditEvent OrderItemDeleted             = new AuditEvent(323, "Cancellation of an article line", "Item {0} {1} deleted from the order #{2}");

        internal static readonly AuditEvent CafeSessionClosed            = new AuditEvent(170, "Treatment of cash register closure and balance", "Cash shift closure #{0} opened at {1}");

        /// <summary>
        /// Major and minor variants differ only in code and title; the app and plugin variants
        /// share codes and differ only in description.
        /// </summary>
        internal static readonly AuditEvent AppMajorVersionChanged       = new AuditEvent(250, "Installation of a new major version of the software", "New app version installed {0}");
        internal static readonly AuditEvent AppMinorVersionChanged       = new AuditEvent(255, "Installation of a new minor version of the software", "New app version installed {0}");
        
        internal static readonly AuditEvent PluginMajorVersionChanged    = new AuditEvent(250, "Installation of a new major version of the software", "New plugin version installed {0}");
        internal static readonly AuditEvent PluginMinorVersionChanged    = new AuditEvent(255, "Installation of a new minor version of the software", "New plugin version installed {0}");

        internal static readonly AuditEvent RestaurantPropertiesChanged  = new AuditEvent(410, "Change of data regarding the identification of the taxable company or agent", "Store properties changed");

        /// <summary>
        /// These four events pair up: lost and restored mark the offline period, and sync started
        /// and ended mark the forwarding of queued data afterwards.
        /// </summary>
        internal static readonly AuditEvent ConnectionLost               = new AuditEvent(70,  "Start of degraded mode (offline, ...)", "Connection to EFR service lost");
        internal static readonly AuditEvent ConnectionRestored           = new AuditEvent(120, "End of degraded mode", "Connection to EFR service restored");
        internal static readonly AuditEvent SyncStarted                  = new AuditEvent(123, "Forced data forwarding to the central system", "Start sending data queue to EFR after reconnection");
        internal static readonly AuditEvent SyncEnded                    = new AuditEvent(125, "Centralization of data after the end of the downgraded mode", "All data synced with EFR after reconnection");
    }
}
