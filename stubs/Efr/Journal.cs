/*
 * Stand-in for the EFR fiscal register service: the in-memory fiscal journal. Keeps configurations
 * per fiscal memory id (RN), checks and numbers fiscal receipts, chains signatures, closes periods
 * (Z) and voids. Every answer is computed from the request and what was recorded before.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Efr
{
    sealed class Entry
    {
        public int SQ;
        public string RN, Kind, NF, FN, Type; // Kind: Tra, Audit, Void; Type: document type of a fiscal receipt
        public DateTime D;
        public JObject Request, Response;
        public bool Fiscal, Voided;
        public decimal T; // fiscal total (negated on a void)
        public Dictionary<string, decimal> Tax = new Dictionary<string, decimal>();
        public bool IsZ => Kind == "Tra" && NF == "Z";

        public JObject ToJson() => new JObject
        {
            ["SQ"] = SQ, ["RN"] = RN, ["Kind"] = Kind, ["D"] = Journal.Date(D), ["FN"] = FN, ["Voided"] = Voided,
            ["Request"] = Request, ["Response"] = Response,
        };
    }

    sealed class Journal
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly string[] PositionTypes = { "Pos", "Lin", "Mod", "Adv" };
        const string TaxGroups = "ABCDEFG";

        readonly bool rnTT;
        readonly Dictionary<string, JObject> configs = new Dictionary<string, JObject>();
        readonly Dictionary<string, int> documentNumbers = new Dictionary<string, int>();
        string lastRN, lastSignature = "";
        internal readonly List<Entry> Entries = new List<Entry>();

        public Journal(bool rnTT) { this.rnTT = rnTT; }

        internal static JObject Ok() => new JObject { ["RC"] = 0 };
        internal static JObject Fail(string code, string message) =>
            new JObject { ["RC"] = 1, ["ErrorCode"] = code, ["UserMessage"] = message };
        internal static string Money(decimal d) => d.ToString("0.00", Inv);
        internal static string Date(DateTime d) => d.ToString("s", Inv);
        internal static string S(JToken t) => t is JValue v && v.Value != null ? Convert.ToString(v.Value, Inv) : null;

        public JObject State() => new JObject { ["Version"] = EfrServer.Version, ["RN"] = rnTT ? lastRN : "def" };

        internal JObject Config(string rn) =>
            configs.TryGetValue(rn, out var c) || configs.TryGetValue("def", out c) ? c : configs.Values.LastOrDefault();

        public JObject GetCfg(string rn)
        {
            var reply = new JObject { ["RN_TT"] = rnTT, ["Result"] = Ok() };
            if (configs.TryGetValue(string.IsNullOrEmpty(rn) ? "def" : rn, out var cfg)) reply["Configuration"] = cfg;
            return reply;
        }

        public JObject PostCfg(string rn, JObject body)
        {
            rn = string.IsNullOrEmpty(rn) ? "def" : rn;
            var cfg = body["Configuration"] as JObject;
            var missing = cfg == null ? "Configuration" : new[] { "Cmp", "Loc", "Trm" }.FirstOrDefault(p => !(cfg[p] is JObject));
            if (missing != null)
                return new JObject { ["RN_TT"] = rnTT, ["Result"] = Fail("E_CFG", $"Configuration refused: {missing} is missing") };
            configs[rn] = (JObject)cfg.DeepClone();
            lastRN = rn;
            return new JObject { ["RN_TT"] = rnTT, ["Result"] = Ok() };
        }

        /// <summary>Answers a Transaction or an Audit; null when the body holds neither.</summary>
        public JObject Register(JObject body)
        {
            if (body["Audit"] is JObject audit)
            {
                var e = Add("Audit", RnOf(audit), audit);
                return e.Response = new JObject
                    { ["AuditC"] = new JObject { ["SQ"] = e.SQ, ["Result"] = Ok(), ["Fis"] = Fis(e, null, null) } };
            }
            return (body["Transaction"] as JObject)?["ESR"] is JObject esr ? Transaction(esr) : null;
        }

        static JObject TraC(int sq, JObject result, JObject esr = null, JObject fis = null)
        {
            var trac = new JObject { ["SQ"] = sq, ["Result"] = result };
            if (esr != null) trac["ESR"] = esr;
            if (fis != null) trac["Fis"] = fis;
            return new JObject { ["TraC"] = trac };
        }

        JObject Transaction(JObject esr)
        {
            string nf = S(esr["NF"]);
            bool fiscal = string.IsNullOrEmpty(nf);
            decimal total = 0;
            var tax = new Dictionary<string, decimal>();
            if (fiscal && Check(esr, ref total, tax) is JObject error) return TraC(0, error);

            var e = Add("Tra", RnOf(esr), esr);
            e.NF = nf;
            var echo = (JObject)esr.DeepClone();
            echo["TN"] = e.SQ.ToString(Inv);
            JObject fis, z = null;
            if (fiscal)
            {
                e.Fiscal = true; e.T = total; e.Tax = tax;
                e.Type = S(esr["DT"]) ?? (total < 0 ? "NC" : esr["Ctm"] is JObject ? "FT" : esr["PayA"] is JArray pay && pay.Count > 0 ? "FS" : "CM");
                string series = e.RN == "def" ? e.Type : e.Type + " " + e.RN;
                documentNumbers.TryGetValue(series, out int dn);
                documentNumbers[series] = ++dn;
                e.FN = $"{series}/{dn}";
                echo["FN"] = e.FN;
                string atcud = ValidationCode(e.RN, series) + "-" + dn;
                fis = Fis(e, e.FN, Money(total));
                fis["DN"] = dn;
                fis["FN"] = e.FN;
                fis["Code"] = QrText(e, esr, atcud, (string)fis["Signature"]);
                fis["Tag"] = new JArray(new JObject { ["Name"] = "ATCUD", ["Label"] = "ATCUD:", ["Value"] = atcud });
            }
            else
            {
                fis = Fis(e, null, null);
                if (e.IsZ) z = Close(e);
            }
            e.Response = TraC(e.SQ, Ok(), echo, fis);
            if (z != null) e.Response["TraC"]["Z"] = z;
            return e.Response;
        }

        /// <summary>Checks a fiscal receipt; fills its total and the amounts per tax group, or returns a failed Result.</summary>
        JObject Check(JObject esr, ref decimal total, Dictionary<string, decimal> tax)
        {
            if (!TryMoney(esr["T"], out total)) return Fail("E_TOTAL", $"Total T '{S(esr["T"])}' is missing or not an amount");
            if (S(esr["RFN"]) is string rfn && !Issued(rfn)) return Fail("E_RFN", $"Referenced fiscal number {rfn} was not issued here");
            decimal sum = 0;
            string lastGroup = null;
            var groupOfPN = new Dictionary<string, string>();
            foreach (var p in (esr["PosA"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string pty = PositionType(p["PTY"]), g = S(p["TaxG"]), pn = S(p["PN"]), dsc = S(p["Dsc"]);
                if (pty == null) return Fail("E_PTY", $"Unknown position type '{S(p["PTY"])}' in '{dsc}'");
                if (g != null && (g.Length != 1 || !TaxGroups.Contains(g))) return Fail("E_TAXG", $"Unknown tax group '{g}' in '{dsc}'");
                if (S(p["RFN"]) is string prfn && !Issued(prfn)) return Fail("E_RFN", $"Referenced fiscal number {prfn} in '{dsc}' was not issued here");
                if (p["Amt"] == null) continue;
                if (!TryMoney(p["Amt"], out var amt)) return Fail("E_AMT", $"Amount '{S(p["Amt"])}' of '{dsc}' is not an amount");
                if (g == null && pty == "Pos") return Fail("E_TAXG", $"Position '{dsc}' has no tax group");
                // a discount or prepayment line without its own group belongs to the position it follows
                g = g ?? (pn != null && groupOfPN.TryGetValue(pn, out var pg) ? pg : lastGroup);
                if (g == null) return Fail("E_TAXG", $"Line '{dsc}' has no tax group and follows no position");
                if (pty == "Pos") { lastGroup = g; if (pn != null) groupOfPN[pn] = g; }
                sum += amt;
                tax[g] = (tax.TryGetValue(g, out var t) ? t : 0) + amt;
            }
            return sum == total ? null : Fail("E_TOTAL", $"Positions add up to {Money(sum)} but the total T is {Money(total)}");
        }

        static string PositionType(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return "Pos";
            var s = S(t);
            if (int.TryParse(s, NumberStyles.None, Inv, out var i)) return i < PositionTypes.Length ? PositionTypes[i] : null;
            return PositionTypes.FirstOrDefault(p => string.Equals(p, s, StringComparison.OrdinalIgnoreCase));
        }

        static bool TryMoney(JToken t, out decimal d)
        {
            d = 0;
            return t is JValue v && (v.Type == JTokenType.String || v.Type == JTokenType.Integer || v.Type == JTokenType.Float)
                && decimal.TryParse(S(v), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv, out d)
                && decimal.Round(d, 2) == d;
        }

        bool Issued(string fn) => Entries.Any(e => e.Fiscal && e.FN == fn);

        public JObject Void(JObject body)
        {
            string fn = S((body["Fis"] as JObject)?["FN"]) ?? S((body["ESR"] as JObject)?["FN"]), sq = S(body["SQ"]);
            var target = fn != null
                ? Entries.FirstOrDefault(e => e.Fiscal && e.FN == fn)
                : Entries.FirstOrDefault(e => e.Kind == "Tra" && !e.IsZ && e.SQ.ToString(Inv) == sq);
            if (target == null) return TraC(0, Fail("E_VOID", $"No transaction {fn ?? "SQ " + sq} to void"));
            if (target.Voided) return TraC(0, Fail("E_VOID", $"Transaction {target.FN ?? "SQ " + target.SQ} is already voided"));

            var e = Add("Void", target.RN, body);
            target.Voided = true;
            e.FN = target.FN; e.Type = target.Type; e.T = -target.T;
            e.Tax = target.Tax.ToDictionary(kv => kv.Key, kv => -kv.Value);
            var old = (JObject)target.Response["TraC"];
            var esr = (JObject)old["ESR"].DeepClone();
            esr["Void"] = true;
            if (S((body["ESR"] as JObject)?["Rsn"]) is string reason) esr["Rsn"] = reason;
            var fis = (JObject)old["Fis"].DeepClone();
            fis.Merge(Fis(e, e.FN, Money(e.T)));
            return e.Response = TraC(e.SQ, Ok(), esr, fis);
        }

        /// <summary>Closes the period of the Z record's RN: totals of the fiscal records since the previous Z, net of voids.</summary>
        JObject Close(Entry z)
        {
            var previous = Entries.LastOrDefault(e => e != z && e.RN == z.RN && e.IsZ);
            var period = Entries.Where(e => e.RN == z.RN && e.SQ > (previous?.SQ ?? 0) && e.SQ < z.SQ).ToList();
            var tax = new SortedDictionary<string, decimal>();
            foreach (var kv in period.SelectMany(e => e.Tax)) tax[kv.Key] = (tax.TryGetValue(kv.Key, out var t) ? t : 0) + kv.Value;
            return new JObject
            {
                ["Per"] = Date(period.Count > 0 ? period[0].D : z.D) + "/" + Date(z.D),
                ["ZI"] = Entries.Count(e => e.RN == z.RN && e.IsZ).ToString(Inv),
                ["T"] = Money(period.Sum(e => e.T)),
                ["LastD"] = previous == null ? null : Date(previous.D),
                ["LastSQ"] = previous?.SQ ?? 0,
                ["ZTaxA"] = new JArray(tax.Select(kv => new JObject { ["TaxG"] = kv.Key, ["Pri"] = kv.Key, ["Amt"] = Money(kv.Value) })),
            };
        }

        string RnOf(JObject o)
        {
            if (!rnTT) return "def";
            string tt = S(o["TT"]), tl = S(o["TL"]);
            return string.IsNullOrEmpty(tt) ? lastRN ?? "def" : string.IsNullOrEmpty(tl) ? tt : tl + "_" + tt;
        }

        Entry Add(string kind, string rn, JObject request)
        {
            var e = new Entry { SQ = Entries.Count + 1, Kind = kind, RN = rn, D = DateTime.Now, Request = (JObject)request.DeepClone() };
            Entries.Add(e);
            return e;
        }

        /// <summary>Fiscal data with a signature chained over the previous signature and this record.</summary>
        JObject Fis(Entry e, string fn, string total)
        {
            var record = $"{lastSignature};{e.SQ};{Date(e.D)};{e.Kind};{fn};{total};{e.Request.ToString(Formatting.None)}";
            using (var sha = SHA256.Create())
                lastSignature = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(record)));
            return new JObject { ["Signature"] = lastSignature, ["D"] = Date(e.D), ["ID"] = e.SQ };
        }

        string ValidationCode(string rn, string series)
        {
            var taxId = S(Config(rn)?["Cmp"]?["TaxId"]);
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes($"{taxId}|{rn}|{series}"))).Replace("-", "").Substring(0, 8);
        }

        string QrText(Entry e, JObject esr, string atcud, string signature)
        {
            var cmp = Config(e.RN)?["Cmp"];
            return $"A:{S(cmp?["TaxId"]) ?? "0"}*B:{S((esr["Ctm"] as JObject)?["TaxId"]) ?? "999999990"}*C:{S(cmp?["Ctry"]) ?? "PT"}" +
                   $"*D:{e.Type}*E:N*F:{e.D:yyyyMMdd}*G:{e.FN}*H:{atcud}*O:{Money(e.T)}*Q:{signature.Substring(0, 4)}";
        }
    }
}
