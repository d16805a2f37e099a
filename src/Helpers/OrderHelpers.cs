/*
 * Order helpers for the fiscal plugin: money and quantity text in invariant culture, a tax number
 * check, document code names and host order notifications. SubscribeOnOrderChanges connects bill
 * cancellation, order deletion or split, and item deletion events to handlers. Each handler logs
 * the event and registers an audit entry through EfstaAtService. The returned handle has to be
 * kept, and disposing it stops the handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.EfstaAt.EfstaAtProtocol;
using Brarovo.Front.Api.EfstaAt.EfstServices;
using Brarovo.Front.Api.EfstaAt.Resources;

namespace Brarovo.Front.Api.EfstaAt.Helpers
{
    internal static class OrderHelpers
    {
        /// <summary>
        /// CallerMemberName fills in the name only when no argument is passed; the handlers pass
        /// their own text, so their line reads OrderHelpers followed by that text.
        /// </summary>
        private static void LogMethodInfo([System.Runtime.CompilerServices.CallerMemberName] string methodName = null)
        {
            Log.Info($"{nameof(OrderHelpers)}.{methodName}");
        }

        internal static IRestaurantSection GetFirstSectionOrDefault(this IOrder order)
        {
            if (order == null) throw new ArgumentNullException(nameof(order));

            // Only the order's first table is checked, so the order needs at least one table; the
            // result is null when no section of the current group holds that table, and
            // SingleOrDefault throws if several do.
            var result = PluginContext.Operations.GetTerminalsGroupRestaurantSections(RestaurantHelpers.CurrentGroup)
                .SingleOrDefault(s => s.Tables.Contains(order.Tables[0]));

            return result;
        }

        internal static string GetFriendlyName(this IOrder order)
        {
            return order is IDeliveryOrder ? EfstaAtResources.Delivery : EfstaAtResources.Order;
        }

        /// <summary>
        /// Compound items are audited by their primary component's product and service items by
        /// their service; any other type throws, and the exception leaves the deletion handler that
        /// called this.
        /// </summary>
        private static IProduct GetProduct(this IOrderRootItem item)
        {
            switch (item)
            {
                case IOrderCompoundItem orderCompoundItem:
                    return orderCompoundItem.PrimaryComponent.Product;
                case IOrderProductItem orderProductItem:
                    return orderProductItem.Product;
                case IOrderServiceItem orderServiceItem:
                    return orderServiceItem.Service;
                default:
                    throw new ArgumentOutOfRangeException(nameof(item), item.GetType().FullName, "Order item type is not supported.");
            }
        }

        /// <summary>
        /// Two decimals with a dot separator whatever the machine culture: 12.5 becomes "12.50".
        /// </summary>
        internal static string ToMoneyString(this decimal value) => value.ToString(@"0.00", CultureInfo.InvariantCulture);

        internal static decimal FromMoneyStringToDecimal(this string value) => decimal.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture);

        /// <summary>
        /// Null passes through; otherwise the text is parsed, negated and reformatted, so "12.50"
        /// gives "-12.50" and "-3" gives "3.00".
        /// </summary>
        internal static string InverseMoneyString(this string value) => value == null ? null : (value.FromMoneyStringToDecimal() * -1).ToMoneyString();

        internal static string ToQuantityString(this decimal value) => value.ToString(@"0.000", CultureInfo.InvariantCulture);

        internal static decimal FromQuantityStringToDecimal(this string value) => decimal.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture);

        internal static string InverseQuantityString(this string value) => value == null ? null : (value.FromQuantityStringToDecimal() * -1).ToQuantityString();

        /// <summary>
        /// Codes not listed give an empty string.
        /// </summary>
        internal static string ToFullDocumentName(this string value) => value switch
        {
            "FT" => @"Invoice ",
            "FS" => @"Simplified Invoice ",
            "FR" => @"Invoice-receipt ",
            "ND" => @"Debit note Nota de débito",
            "NC" => @"Credit note",
            "CM" => @"Consulta de mesa",
            _ => string.Empty
        };

        /// <summary>
        /// The bill point-of-sale resolver uses Single, so exactly one host point of sale must have
        /// a cash register whose Id equals the registered DeviceId; otherwise resolution throws.
        /// </summary>
        internal static IDisposable SubscribeOnOrderChanges()
        {
            // Disposing this composite removes every subscription added here at once.
            var orderChanges = new System.Reactive.Disposables.CompositeDisposable
            {
                //Order changes
                PluginContext.Notifications.OrderBillCancelled.Subscribe(OrderBillCancelled),

                //Order deletions
                PluginContext.Notifications.BeforeDeleteOrder.Subscribe(BeforeDeleteOrder),
                PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(OrderSplittedByCashRegisters),

                //Items deletions
                PluginContext.Notifications.BeforeDeletePrintedItems.Subscribe(BeforeDeletePrintedItem),
                PluginContext.Notifications.BeforeDeleteNonPrintedItems.Subscribe(BeforeDeleteNonPrintedItem),

                //Bill printing
                PluginContext.Notifications.BillChequePosResolving.Subscribe(_ => PluginContext.Operations.GetHostTerminalPointsOfSale().Single(pos => pos.CashRegister.Id == EfstaAtFactory.Register.DeviceId))
            };

            return orderChanges;
        }

        #region Handlers Order

        private static void OrderBillCancelled((IOrder Order, IUser User) x)
        {
            LogMethodInfo($"{nameof(OrderBillCancelled)}. Order #{x.Order.Number} ({x.Order.Id}).");

            // The audit entry records the user, the order number and the open time in its
            // ToCustomString form.
            EfstaAtService.RegisterAudit(AuditEvent.BillChequeCanceled, x.User, x.Order.Number, x.Order.OpenTime.ToCustomString());
        }

        private static void BeforeDeleteOrder((IOrder Order, IUser User, IViewManager ViewManager) x)
        {
            LogMethodInfo($"{nameof(BeforeDeleteOrder)}. Order #{x.Order.Number} ({x.Order.Id}).");

            EfstaAtService.RegisterAudit(AuditEvent.OrderDeleted, x.User, x.Order.Number, x.Order.OpenTime.ToCustomString());
        }

        private static void OrderSplittedByCashRegisters((IOrder Order, Guid[] newOrderIds, IUser User) x)
        {
            LogMethodInfo($"{nameof(OrderSplittedByCashRegisters)}. Order #{x.Order.Number} ({x.Order.Id}).");

            // A split across cash registers is audited as a deletion of the source order; the new
            // order ids are not recorded.
            EfstaAtService.RegisterAudit(AuditEvent.OrderDeleted, x.User, x.Order.Number, x.Order.OpenTime.ToCustomString());
        }

        #endregion Handlers Order

        #region Handlers Product

        private static void BeforeDeleteNonPrintedItem((IOrder Order, IReadOnlyCollection<IOrderRootItem> MainItems, IReadOnlyCollection<IOrderModifierItem> Modifiers, IUser User, IViewManager ViewManager) x)
        {
            LogMethodInfo($"{nameof(BeforeDeleteNonPrintedItem)}. Order #{x.Order.Number} ({x.Order.Id}).");

            // One audit entry is written per main item, with the product number and name;
            // modifiers are not audited.
            foreach (var item in x.MainItems)
            {
                var product = GetProduct(item);

                EfstaAtService.RegisterAudit(AuditEvent.OrderItemDeleted, x.User, product.Number, product.Name, x.Order.Number);
            }
        }

        private static void BeforeDeletePrintedItem((IOrder Order, IReadOnlyCollection<IOrderRootItem> MainItems, IReadOnlyCollection<IOrderModifierItem> Modifiers, IDeletionMethod DeletionMethod, IUser User, IViewManager ViewManager) x)
        {
            LogMethodInfo($"{nameof(BeforeDeletePrintedItem)}. Order #{x.Order.Number} ({x.Order.Id}).");

            foreach (var item in x.MainItems)
            {
                var product = GetProduct(item);

                EfstaAtService.RegisterAudit(AuditEvent.OrderItemDeleted, x.User, product.Number, product.Name, x.Order.Number);
            }
        }

        #endregion Handlers Product

        internal static bool CheckTaxPayerNum(this string nifNumber)
        {
            if (string.IsNullOrEmpty(nifNumber)) return false;

            // Only the first run of digits is used, so "PT123456789" yields "123456789", but "123
            // 456 789" yields "123" and fails the length check.
            var nif = Regex.Match(nifNumber, @"[0-9]+").Value;

            // The number must have nine digits, and the first may not be zero.
            if (nif.Length != 9 || int.Parse($"{nif[0]}") == 0) return false;

            int sum = 0;
            // The first eight digits are weighted 9 down to 2; for 123456789 the sum is
            // 9+16+21+24+25+24+21+16 = 156.
            for (int i = 0; i < nif.Length - 1; i++)
            {
                sum += int.Parse($"{nif[i]}") * (9 - i);
            }

            // The check digit is 11 minus the sum mod 11, with 10 and 11 mapped to 0: 156 mod 11
            // is 2, giving 9, which matches the last digit, so 123456789 passes.
            var ctrl = 11 - sum % 11;

            if (ctrl > 9) ctrl = 0;

            return ctrl == int.Parse($"{nif[8]}");
        }
    }
}
