/*
 * Builds the default cash register settings for the device (host, port, tax items, payment types)
 * and reads host and port back from a settings object. When a setting is absent, the defaults are
 * used instead. The default setting objects serve twice: as entries in the defaults, and in
 * GetCustomSetting as the Name to look up and the fallback value. DumpToString formats the
 * settings as an aligned text block for logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;

namespace Brarovo.Front.Api.EfstaAt.Helpers
{
    internal static class SettingsHelpers
    {
        /// <summary>
        /// Used both as the Port setting's initial value and as the fallback when a stored port has
        /// no value.
        /// </summary>
        internal const int DefaultPortNumber = 5618;
        private static readonly DeviceNumberSetting DefaultPort = new DeviceNumberSetting()
        {
            Name = @"Port",
            Label = @"Port",
            Value = DefaultPortNumber,
            MaxValue = 65535,
            MinValue = 0,
            SettingKind = DeviceNumberSettingKind.Number,
        };
        private static readonly DeviceStringSetting DefaultHost = new DeviceStringSetting()
        {
            Name = @"Host",
            Label = @"Host",
            Value = @"localhost",
            MaxLength = 255
        };

        /// <summary>
        /// Seven tax groups, A to G, each with a rate in percent; the same list instance is handed
        /// to every default settings object.
        /// </summary>
        internal static readonly List<FiscalRegisterTaxItem> DefaultTaxItems = new List<FiscalRegisterTaxItem>()
        {
            new FiscalRegisterTaxItem(@"A", true, false, 20.0M, @"Normal"),
            new FiscalRegisterTaxItem(@"B", true, false, 10.0M, @"Redused-1"),
            new FiscalRegisterTaxItem(@"C", true, false, 13.0M, @"Reduced-2"),
            new FiscalRegisterTaxItem(@"D", true, false, 0.0M, @"Null"),
            new FiscalRegisterTaxItem(@"E", true, false, 19.0M, @"Special"),
            new FiscalRegisterTaxItem(@"F", true, false, 7.0M, @""),
            new FiscalRegisterTaxItem(@"G", true, false, 5.0M, @"Corona Lowered"),
        };
        private static readonly List<FiscalRegisterPaymentType> PaymentGroups = new List<FiscalRegisterPaymentType>()
        {
            new FiscalRegisterPaymentType {Id = @"cash",Name = @"Payment in local currency"},
            new FiscalRegisterPaymentType {Id = @"foreign",Name = @"Foreign currency"},
            new FiscalRegisterPaymentType {Id = @"debitcard",Name = @"Debit card payment"},
            new FiscalRegisterPaymentType {Id = @"mobile",Name = @"Mobile phone app"},
            new FiscalRegisterPaymentType {Id = @"creditcard",Name = @"Credit card payment"},
            new FiscalRegisterPaymentType {Id = @"voucher",Name = @"Multi purpose voucher"},
            new FiscalRegisterPaymentType {Id = @"loyalty",Name = @"Fidelity points coupon"},
            new FiscalRegisterPaymentType {Id = @"title",Name = @"Compensation title"},
            new FiscalRegisterPaymentType {Id = @"check",Name = @"Bank check cheque"},
            new FiscalRegisterPaymentType {Id = @"deposit",Name = @"Bottle deposit"},
            new FiscalRegisterPaymentType {Id = @"open",Name = @"Commercial invoice/bill"},
            new FiscalRegisterPaymentType {Id = @"creditnote",Name = @"Issue or redemption of a credit note"},
        };

        internal static CashRegisterSettings CreateDefault()
        {
            // Every call returns a new settings object, but its Settings entries and both lists
            // are the same shared static instances, so changes made through one result show up in
            // all later defaults.
            var defaultSettings = new CashRegisterSettings
            {
                FactoryCode = EfstaAtFactory.CodeName,
                Description = EfstaAtFactory.CodeName,
                Settings = new List<DeviceSetting>
                {
                    DefaultHost,
                    DefaultPort
                },
                FiscalRegisterTaxItems = DefaultTaxItems,
                FiscalRegisterPaymentTypes = PaymentGroups
            };
            return defaultSettings;
        }

        internal static string GetHost(this CashRegisterSettings settings)
        {
            // Returns the Host value as stored, or localhost when the settings hold no Host entry.
            return settings.GetCustomSetting(DefaultHost).Value;
        }

        internal static int GetPort(this CashRegisterSettings settings)
        {
            // A stored Port whose Value is null yields 5618, as does a missing Port entry through
            // the default's own Value; otherwise the value is cast to int, so 8080 stays 8080.
            return (int)settings.GetCustomSetting(DefaultPort).Value.GetValueOrDefault(DefaultPortNumber);
        }

        private static TSetting GetCustomSetting<TSetting>(this CashRegisterSettings settings, TSetting defaultSetting) where TSetting : DeviceSetting
        {
            // Matches by Name only; two settings with the same name make SingleOrDefault throw,
            // and a match of another setting type makes the cast throw.
            var customSetting = (TSetting)settings.Settings.SingleOrDefault(x => x.Name == defaultSetting.Name);
            return customSetting ?? defaultSetting;
        }

        internal static string DumpToString(this CashRegisterSettings settings)
        {
            // The separator is a newline plus 21 spaces, the width of the label column, so every
            // tax item lines up under the first; two items give "A: Normal" and then "B:
            // Redused-1" indented on the next line.
            var taxItems = string.Join($"{Environment.NewLine}                     ", settings.FiscalRegisterTaxItems.Select(t => t.TaxId + ": " + t.TaxName));
            return $@"{Environment.NewLine}"
                   + @"************************************************************"
                   + $"{Environment.NewLine}DeviceId             {settings.DeviceId}"
                   + $"{Environment.NewLine}Code                 {settings.FactoryCode}"
                   + $"{Environment.NewLine}FriendlyName         {settings.FriendlyName}"
                   + $"{Environment.NewLine}Autorun              {settings.Autorun}"
                   + $"{Environment.NewLine}Host                 {settings.GetHost()}"
                   + $"{Environment.NewLine}Port                 {settings.GetPort()}"
                   + $"{Environment.NewLine}TaxItems             {taxItems}"
                   + $"{Environment.NewLine}"
                   + @"************************************************************";
        }
    }
}
