/*
 * Builds the printable bill from the text that EfstaAtService.Render returns, turning each line
 * into a markup element whose tag is set by a directive line before it. When the host supplies its
 * own receipt markup, the elements between configured start and end section markers are copied in.
 * They go in as an extra header after the first node and an extra footer after the last node.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.EfstaAt.EfstServices;
using Brarovo.Front.Api.EfstaAt.Properties;

namespace Brarovo.Front.Api.EfstaAt.Helpers
{
    internal static class PrintDocumentGenerator
    {
        private const string DefaultTag = "left";
        internal static Document GetDocument(Document textAfterChequeMarkup = null)
        {
            var result = GenerateBillDocument();
            if (textAfterChequeMarkup == null) return result;
            UpdateReceiptContent(result, textAfterChequeMarkup);
            return result;
        }
        private static void UpdateReceiptContent(Document document, Document textAfterChequeMarkup)
        {
            // The header is inserted before the footer is placed, so on a one-node bill the footer
            // lands after the header elements.
            var additionalHeader = GetElements(textAfterChequeMarkup, Settings.Default.AdditionalToFiscalReceiptHeaderStart, Settings.Default.AdditionalToFiscalReceiptHeaderEnd);
            document.Markup.FirstNode.AddAfterSelf(additionalHeader);
            var additionalBottom = GetElements(textAfterChequeMarkup, Settings.Default.AdditionalToFiscalReceiptFooterStart, Settings.Default.AdditionalToFiscalReceiptFooterEnd);
            document.Markup.LastNode.AddAfterSelf(additionalBottom);
        }

        private static List<XElement> GetElements(Document textAfterChequeMarkup, string start, string end)
        {
            // An empty marker name in the settings turns that block off and yields no elements.
            if (string.IsNullOrEmpty(start) || string.IsNullOrEmpty(end)) return new List<XElement>();
            var startSection = GetSectionByName(textAfterChequeMarkup.Markup, start);
            var endSection = GetSectionByName(textAfterChequeMarkup.Markup, end);
            return GetXElementContents(startSection,endSection);
        }

        private static List<XElement> GetXElementContents(XElement start, XElement end)
        {
            if (start == null || end == null) return new List<XElement>();
            // Takes the siblings that follow the start section, up to but not including the end
            // section; if the end section is not a later sibling, everything after the start is
            // taken.
            return start.ElementsAfterSelf().TakeWhile(e => !e.Equals(end)).ToList();
        }

        private static XElement GetSectionByName(XElement markup, string sectionName)
        {
            // Only direct children named section are searched, and the first one whose name
            // attribute equals the setting wins.
            return markup.Elements("section").FirstOrDefault(e => (string)e.Attribute("name") == sectionName);
        }

        private static IEnumerable<XElement> GetRenderFromEfsta()
        {
            PluginContext.Log.Info("GetRenderFromEfsta");
            var sourceData = EfstaAtService.Render();
            PluginContext.Log.Info("SourceData: " + sourceData);
            // Directive lines are not printed; each sets the tag for the next printed line, after
            // which the tag falls back to left. For "@h2", "Total", "x" the output is f1 Total,
            // then left x.
            var lines = sourceData.Split('\n');
            var tag = DefaultTag;
            foreach (var line in lines)
            {
                switch (line)
                {
                    case "@hr": //not supported
                        continue;
                    case "@h2":
                        tag = "f1"; //larger font
                        continue;
                    case "@qr":
                        tag = "qrcode";
                        continue;
                    case "@small":
                        tag = "f0"; //smaller font
                        continue;
                    case "@i":
                        //not supported
                        tag = DefaultTag;
                        continue;
                    // An empty line is printed as an empty np element rather than skipped.
                    case "":
                        tag = "np"; //new paragraph (empty line)
                        break;
                }
                yield return new XElement(tag, line);
                tag = DefaultTag;
            }
        }

        internal static Document GenerateBillDocument()
        {
            var document = new Document
            {
                Markup = new XElement("doc", GetRenderFromEfsta())
            };
            return document;
        }
    }
}
