/*
 * Stand-in for the EFR fiscal register service: renders the last registered transaction as receipt
 * text, one line each, '\n' separated, with the directives the plug-in reads: "@h2" (next line
 * larger), "@small" (next line smaller), "@qr" (next line is QR content), "@hr", "@i", and an empty
 * line for a new paragraph.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using static Efr.Journal;

namespace Efr
{
    /// <summary>
    /// Builds the receipt from the last journal entry that is not an Audit. The header comes from
    /// the configuration of that entry's RN. Then come the title, the ESR fields and the positions.
    /// Fiscal or void entries add the total and tax groups. Payments, any Z report, the Fis tags,
    /// the signature and a QR code follow.
    /// </summary>
    static class Render
    {
        static readonly Dictionary<string, string> Titles = new Dictionary<string, string>
        {
            ["FS"] = "Fatura simplificada", ["FT"] = "Fatura", ["NC"] = "Nota de crédito", ["CM"] = "Consulta de mesa",
        };

        public static string Text(Journal journal)
        {
            var e = journal.Entries.LastOrDefault(x => x.Kind != "Audit");
            if (e == null) return "@h2\nNo transaction registered";
            var lines = new List<string>();
            var cfg = journal.Config(e.RN);
            JToken cmp = cfg?["Cmp"], loc = cfg?["Loc"];
            lines.Add("@h2");
            lines.Add(S(cmp?["Nam"]) ?? "EFR " + e.RN);
            var address = string.Join(", ", new[] { S(loc?["Adr"]), (S(loc?["Zip"]) + " " + S(loc?["City"])).Trim() }.Where(s => !string.IsNullOrEmpty(s)));
            if (address != "") lines.Add(address);
            if (S(cmp?["TaxId"]) is string nif) lines.Add("NIF: " + nif);
            lines.Add("");

            var trac = (JObject)e.Response["TraC"];
            var esr = trac["ESR"] as JObject ?? new JObject();
            var fis = trac["Fis"] as JObject;
            string title = e.Type != null ? (Titles.TryGetValue(e.Type, out var t) ? t : e.Type) + " " + e.FN : e.NF;
            lines.Add("@h2");
            lines.Add(e.Kind == "Void" ? "ANULADO: " + title : title);
            lines.Add($"{Date(e.D)}  SQ {e.SQ}" + (S(esr["TP"]) is string tp ? "  " + tp : ""));
            if (S(esr["OprN"]) is string opr) lines.Add("Operator: " + opr);
            if (esr["Ctm"] is JObject ctm) lines.Add($"Cliente: {S(ctm["Nam"])} NIF {S(ctm["TaxId"])}");
            if (S(esr["RFN"]) is string rfn) lines.Add("Ref.: " + rfn);
            if (S(esr["Rsn"]) is string rsn) lines.Add("Motivo: " + rsn);

            if (esr["PosA"] is JArray positions && positions.Count > 0)
            {
                lines.Add("");
                foreach (var p in positions.OfType<JObject>())
                {
                    // A position without Amt prints only its description, after an @i directive.
                    if (S(p["Amt"]) == null) { lines.Add("@i"); lines.Add(S(p["Dsc"]) ?? ""); continue; }
                    var qty = S(p["Qty"]) is string q ? $" {q} x {S(p["Pri"]) ?? ""}".TrimEnd() : "";
                    lines.Add($"{S(p["Dsc"])}{qty}  {S(p["Amt"])} {S(p["TaxG"])}".TrimEnd());
                }
            }
            if (e.Fiscal || e.Kind == "Void")
            {
                lines.Add("@hr");
                lines.Add("@h2");
                lines.Add("TOTAL " + Money(e.T));
                foreach (var g in e.Tax.OrderBy(kv => kv.Key)) lines.Add($"  {g.Key}: {Money(g.Value)}");
            }
            foreach (var pay in (esr["PayA"] as JArray ?? new JArray()).OfType<JObject>())
                lines.Add($"{S(pay["Dsc"]) ?? S(pay["PayG"])}  {S(pay["Amt"])}");
            if (trac["Z"] is JObject z)
            {
                lines.Add("");
                lines.Add($"Z {S(z["ZI"])}  {S(z["Per"])}");
                lines.Add("Total " + S(z["T"]));
                foreach (var g in (z["ZTaxA"] as JArray).OfType<JObject>()) lines.Add($"  {S(g["TaxG"])}: {S(g["Amt"])}");
            }

            lines.Add("");
            foreach (var tag in (fis?["Tag"] as JArray ?? new JArray()).OfType<JObject>())
                lines.Add($"{S(tag["Label"])} {S(tag["Value"])}");
            lines.Add("@small");
            lines.Add("Assinatura: " + S(fis?["Signature"]));
            if (S(fis?["Code"]) is string code) { lines.Add("@qr"); lines.Add(code); }
            return string.Join("\n", lines);
        }
    }
}
