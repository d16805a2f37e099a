/*
 * The start: does the host's part and no more. Sets the stand-in host up (data folder, application
 * version, restaurant, terminal, culture) and creates EfstaAtPlugin as the host does. The plug-in
 * talks to EFR at the address in Config.xml of the data folder (localhost:5618 by default).
 * Usage: mono Example.exe [data folder]
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Brarovo.Front.Api.EfstaAt;
using Brarovo.Front.Api.Host;

namespace Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var dataFolder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "efsta-at-example");
            var host = new FrontHost(dataFolder, "8.1.2.0")
            {
                Restaurant = new Restaurant
                {
                    LegalName = "Tasca do Largo, Lda.",
                    LegalAddress = "Largo do Carmo 7",
                    LegalAddressDetailed = new Address { Country = "PT", City = "Lisboa", ZipCode = "1200-092" },
                    TaxId = "509442013",
                    AccountingReasonCode = "56101",
                    DepartmentCode = "LX-01",
                    RegistrationNumber = "1200-092"
                }
            };
            host.TerminalSettings.Culture = host.TerminalSettings.UICulture = CultureInfo.GetCultureInfo("pt-PT");

            host.LoadPlugin(typeof(EfstaAtPlugin));
            // The host goes on running after a plug-in shut down: give the plug-in's background
            // replay of queued audits time to finish before this process ends.
            Thread.Sleep(TimeSpan.FromSeconds(3));

            Console.WriteLine(host.Plugin == null ? "Plug-in shut down." : "Plug-in running.");
            return 0;
        }
    }
}
