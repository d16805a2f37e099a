/*
 * Builds the transaction, configuration, audit and payment objects the plugin sends to the fiscal
 * service, using orders, cheque tasks and the current restaurant settings. Order receipts start
 * from a prototype whose positions come from GetPositionLines. That method walks non-deleted order
 * items, their modifiers and compound components, adding discount and prepayment lines, and the
 * prototype's total is the sum of the line amounts. Payments come from the cheque task's cash and
 * card payments, and any change is deducted from one payment. Refunds use either the live order or
 * the stored original transaction, mark every payment as a refund and invert the transaction.
 * Money and quantities are kept as strings and converted with helper extensions for arithmetic.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.EfstaAt.Resources;
using Brarovo.Front.Api.Exceptions;
using Newtonsoft.Json;
using Brarovo.Front.Api.EfstaAt.EfstServices;
using Brarovo.Front.Api.EfstaAt.Helpers;
using Brarovo.Front.Api.EfstaAt.LocalStorage;

namespace Brarovo.Front.Api.EfstaAt.EfstaAtProtocol
{
	/// <summary>
	/// Stateless: each method builds a new object from its arguments, restaurant settings or plugin
	/// storage. The one exception is the refund-from-original path, which edits and returns the
	/// stored transaction object.
	/// </summary>
	internal static class Factory
	{
		#region GetTransactionPrototype

		/// <summary>
		/// Prepayment lines are left out of the positions when isPrePayment is true. The
		/// transaction point is the order's friendly name, a space, and the order number.
		/// </summary>
		private static Transaction GetTransactionPrototype(IOrder order, bool isPrePayment = false)
		{
			return GetTransactionPrototype(GetPositionLines(order, isPrePayment), $"{order.GetFriendlyName()} {order.Number}");
		}

		/// <summary>
		/// Total sums every line's Amount, so negative discount and prepayment lines reduce it, and
		/// a null Amount counts as zero. PositionsCount counts only Pos lines. Example: a 10.00
		/// item with a 2.00 discount gives Total 8.00 and PositionsCount 1.
		/// </summary>
		private static Transaction GetTransactionPrototype(List<PositionLine> positions, string transactionPoint)
		{
			return new Transaction
			{
				SimpleReceipt = new SimpleReceipt
				{
					DateTime = DateTime.Now.ToSortableString(),
					Total = positions.Sum(p => p.Amount?.FromMoneyStringToDecimal() ?? 0m).ToMoneyString(),
					TransactionPoint = transactionPoint,
					Positions = positions,
					PositionsCount = positions.Count(p => p.Type == PositionType.Pos),
				}
			};
		}

		#endregion GetTransactionPrototype
		#region Audit
		/// <summary>
		/// The event description is passed through string.Format with descriptionParams, so its
		/// placeholders must match the parameters or a FormatException is thrown. Without a user
		/// the operator fields stay null.
		/// </summary>
		[PublicAPI]
		internal static Audit CreateAudit(AuditEvent auditEvent, [CanBeNull] IUser user = null, params object[] descriptionParams)
		{
			return new Audit
			{
				Code = auditEvent.Code,
				Title = auditEvent.Title,
				Dsc = string.Format(auditEvent.Description, descriptionParams),
				DateTime = auditEvent.DateTime,
				OperatorId = user?.Code,
				OperatorName = user?.Name
			};
		}
		#endregion Audit


		#region Configuration
		/// <summary>
		/// Country, postcode and city stay null when the restaurant has no detailed legal address.
		/// The software field joins a fixed label with the last app version from config.
		/// </summary>
		[PublicAPI]
		internal static Configuration CreateConfiguration()
		{
			return new Configuration
			{
				Company = new Company
				{
					Name = RestaurantHelpers.GetCompanyName(),
					Country = RestaurantHelpers.CurrentRestaurant.LegalAddressDetailed?.Country,
					TaxId = RestaurantHelpers.CurrentRestaurant.TaxId,
					CodeNaf = RestaurantHelpers.CurrentRestaurant.AccountingReasonCode,
				},
				Store = new Location
				{
					TransactionLocation = RestaurantHelpers.TransactionLocation,
					Address = RestaurantHelpers.CurrentRestaurant.LegalAddress,
					Postcode = RestaurantHelpers.CurrentRestaurant.LegalAddressDetailed?.ZipCode,
					City = RestaurantHelpers.CurrentRestaurant.LegalAddressDetailed?.City,
					NumberSiret = RestaurantHelpers.CurrentRestaurant.RegistrationNumber,
				},
				Terminal = new Terminal
				{
					TransactionTerminal = RestaurantHelpers.TransactionTerminal,
					SoftwareAndVersion = $"TalrodexPOS v. {ConfigService.Config.LastAppVersion}",
				}
			};
		}
		#endregion Configuration


		#region CafeSession
		/// <summary>
		/// Non-fiscal start-of-shift marker stamped with the current time. The cashier may be null,
		/// which leaves the operator fields empty.
		/// </summary>
		[PublicAPI]
		internal static Transaction CreateCafeSessionOpenedTransaction([CanBeNull] IUser cashier)
		{
			return new Transaction
			{
				SimpleReceipt = new SimpleReceipt()
				{
					NonFiscal = "Start of Shift",
					DateTime = DateTime.Now.ToSortableString(),
					OperatorId = cashier?.Code,
					OperatorName = cashier?.Name,
				}
			};
		}

		/// <summary>
		/// Carries only the Z marker; no time or operator is set here.
		/// </summary>
		[PublicAPI]
		internal static Transaction CreateCafeSessionClosedTransaction()
		{
			return new Transaction
			{
				SimpleReceipt = new SimpleReceipt
				{
					NonFiscal = "Z"
				}
			};
		}
		#endregion CafeSession

		#region Payment
		/// <summary>
		/// Builds one payment line whose group depends on the sign of the amount: positive amounts
		/// get the cash group, while zero or negative amounts get the other group. The description
		/// stays Cash either way.
		/// </summary>
		[PublicAPI]
		internal static Transaction CreatePaymentTransaction(decimal paymentAmount)
		{
			return new Transaction
			{
				SimpleReceipt = new SimpleReceipt
				{
					NonFiscal = "Pay",
					Payments = new List<Payment>
					{
						new Payment
						{
							PaymentGroup = paymentAmount > 0 ? "cash" : "atm",
							Description = "Cash",
							Amount = paymentAmount.ToMoneyString(),
						},
					},
				}
			};
		}
		#endregion Payment

		#region Orders
		[PublicAPI]
		internal static Transaction CreateOrderTransaction([NotNull] ChequeTask chequeTask, IOrder order, bool isPrePayment = false)
		{
			var ret = GetTransactionPrototype(order, isPrePayment);
			var payments = GetPayments(chequeTask);
			// Positive when the payments exceed the order's result sum; zero or negative leaves
			// the payments unchanged.
			decimal changeSum = payments.Sum(p => p.Amount.FromMoneyStringToDecimal()) - order.ResultSum;
			if (changeSum > 0)
			{
				// A large-enough cash payment is preferred, otherwise the first large-enough
				// payment of any kind. Example: order 17.50 paid with cash 20.00 and card 5.00
				// gives change 7.50, taken from cash, leaving 12.50. If no single payment covers
				// the change, First throws InvalidOperationException.
				var cashPayment = payments.FirstOrDefault(p => p.IsCash && p.Amount.FromMoneyStringToDecimal() >= changeSum)
					?? payments.First(p => p.Amount.FromMoneyStringToDecimal() >= changeSum);
				Log.Info($"Payment item ({cashPayment.PaymentGroup}) sum after deducting change: {cashPayment.Amount} - {changeSum} = {cashPayment.Amount.FromMoneyStringToDecimal() - changeSum}");
				cashPayment.Amount = (cashPayment.Amount.FromMoneyStringToDecimal() - changeSum).ToMoneyString();
			}
			// Payments are attached after the prototype is built, so they do not change the Total
			// computed from the positions.
			ret.SimpleReceipt.Payments = payments;
			return ret;
		}
		#endregion Orders

		#region Invoices
		/// <summary>
		/// Customer details must be present before anything is built. The tax payer number is
		/// checked only when it is given, and a failed check stops the invoice with a payment error
		/// after the order transaction has already been built.
		/// </summary>
		[PublicAPI]
		internal static Transaction CreateInvoiceTransaction([NotNull] ChequeTask chequeTask, [NotNull] IOrder order)
		{
			if (chequeTask.CustomerDetailsInfo == null)
			{
				throw new PaymentActionFailedException(EfstaAtResources.CustomerDetailsRequired);
			}
			var ret = CreateOrderTransaction(chequeTask, order);
			var taxPayerNum = chequeTask?.CustomerDetailsInfo?.Code;
			if (taxPayerNum != null && !taxPayerNum.CheckTaxPayerNum())
			{
				throw new PaymentActionFailedException(EfstaAtResources.InvalidNIF);
			}
			ret.SimpleReceipt.CustomerData = new CustomerData
			{
				Address = chequeTask.CustomerDetailsInfo.Address,
				Postal = chequeTask.CustomerDetailsInfo.FullAddressIndex,
				City = chequeTask.CustomerDetailsInfo.FullAddressCity,
				Name = chequeTask.CustomerDetailsInfo.Name,
				VAT = taxPayerNum,
				Country = chequeTask.CustomerDetailsInfo.FullAddressCountry
			};
			return ret;
		}
		#endregion Invoices
		#region PositionLine
		/// <summary>
		/// Maps a tax percent to the tax id of the matching default tax item. A null percent uses
		/// the 0 percent item, and Single throws if there is none or more than one. An unmatched
		/// rate throws InvalidOperationException naming the rate, and SingleOrDefault throws if two
		/// items share the rate.
		/// </summary>
		private static string GetTaxGroup(decimal? taxPercent)
		{
			if (taxPercent == null)
			{
				return SettingsHelpers.DefaultTaxItems.Single(t => t.TaxPercent == 0m).TaxId;
			}
			var taxItem = SettingsHelpers.DefaultTaxItems.SingleOrDefault(t => t.TaxPercent == taxPercent.Value);
			if (taxItem == null)
			{
				throw new InvalidOperationException(string.Format(EfstaAtResources.UnknownTaxRateFormat, taxPercent.Value));
			}
			return taxItem.TaxId;
		}

		/// <summary>
		/// Each product, modifier, component, service and prepayment entry takes the next line
		/// number. A discount line reuses the number of the entry it follows, and compound title
		/// lines get no number. Example: a discounted product with one modifier yields Pos 1, Mod
		/// 1, Pos 2.
		/// </summary>
		private static List<PositionLine> GetPositionLines(IOrder order, bool isPrePayment = false)
		{
			var lines = new List<PositionLine>();
			var lineIndex = 0;

			// All of the order's applied discounts go to every entry, and each entry picks out its
			// own sums by entry id.
			var discountItems = order.AppliedDiscounts;


			foreach (var orderItem in order.Items.Where(item => !item.Deleted))
			{
				var orderProductItem = orderItem as IOrderProductItem;
				var orderCompoundItem = orderItem as IOrderCompoundItem;
				var orderServiceItem = orderItem as IOrderServiceItem;
				if (orderProductItem != null)
				{
					++lineIndex;
					lines.AddRange(GetOrderEntryLines(orderProductItem.Id, orderProductItem.Product, orderProductItem.Cost, orderProductItem.Amount, orderProductItem.Price, orderProductItem.TaxPercent, lineIndex, discountItems, orderProductItem.ResultSum));

					var modifierLineItem = orderProductItem.AssignedModifiers.Where(modifierItem => !modifierItem.Deleted);
					foreach (var assignedModifier in modifierLineItem)
					{
						++lineIndex;
						lines.AddRange(GetOrderEntryLines(assignedModifier.Id, assignedModifier.Product, assignedModifier.Cost, assignedModifier.Amount, assignedModifier.Price, assignedModifier.TaxPercent, lineIndex, discountItems, assignedModifier.ResultSum));
					}
				}
				else if (orderCompoundItem != null)
				{
					var primaryComponent = orderCompoundItem.PrimaryComponent;
					var secondaryComponent = orderCompoundItem.SecondaryComponent;
					// Only a two-component item gets a title line. The title has no amount, so it
					// adds nothing to the total and is not counted as a position.
					if (secondaryComponent != null)
					{
						lines.Add(new PositionLine
						{
							Type = PositionType.Lin,
							Description = orderCompoundItem.Template.Name
						});
					}

					// Common modifiers are written before the components and their own modifiers.
					foreach (var assignedModifier in orderCompoundItem.CommonModifiers.Where(modifierItem => !modifierItem.Deleted))
					{
						++lineIndex;
						lines.AddRange(GetOrderEntryLines(assignedModifier.Id, assignedModifier.Product, assignedModifier.Cost, assignedModifier.Amount, assignedModifier.Price, assignedModifier.TaxPercent, lineIndex, discountItems, assignedModifier.ResultSum));
					}

					// With two components, each gets half of the item amount; otherwise the single
					// component gets all of it. Example: amount 2 gives 1 per component. Modifiers
					// keep their own amounts.
					var componentAmount = orderCompoundItem.SecondaryComponent != null
						? orderCompoundItem.Amount * 0.5M
						: orderCompoundItem.Amount;

					++lineIndex;
					lines.AddRange(GetOrderEntryLines(primaryComponent.Id, primaryComponent.Product, primaryComponent.Cost, 
						componentAmount, primaryComponent.Price, primaryComponent.TaxPercent, lineIndex, discountItems, primaryComponent.ResultSum));
					foreach (var primaryComponentModifier in primaryComponent.Modifiers.Where(item => !item.Deleted))
					{
						++lineIndex;
						lines.AddRange(GetOrderEntryLines(primaryComponentModifier.Id, primaryComponentModifier.Product, primaryComponentModifier.Cost, primaryComponentModifier.Amount, primaryComponentModifier.Price, primaryComponentModifier.TaxPercent, lineIndex, discountItems, primaryComponentModifier.ResultSum));
					}
					if (secondaryComponent == null)
					{
						continue;
					}
					++lineIndex;
					lines.AddRange(GetOrderEntryLines(secondaryComponent.Id, secondaryComponent.Product, secondaryComponent.Cost, componentAmount, secondaryComponent.Price, secondaryComponent.TaxPercent, lineIndex, discountItems, secondaryComponent.ResultSum));
					foreach (var secondaryComponentModifier in secondaryComponent.Modifiers.Where(item => !item.Deleted))
					{
						++lineIndex;
						lines.AddRange(GetOrderEntryLines(secondaryComponentModifier.Id, secondaryComponentModifier.Product, secondaryComponentModifier.Cost, secondaryComponentModifier.Amount, secondaryComponentModifier.Price, secondaryComponentModifier.TaxPercent, lineIndex, discountItems, secondaryComponentModifier.ResultSum));
					}
				}
				else if (orderServiceItem != null)
				{
					++lineIndex;
					// Services have no quantity or price, so those fields stay null in the line.
					lines.AddRange(GetOrderEntryLines(orderServiceItem.Id, orderServiceItem.Service, orderServiceItem.Cost, null, null, orderServiceItem.TaxPercent, lineIndex, discountItems, orderServiceItem.ResultSum));
				}
				else
				{
					// Any item type other than product, compound or service stops the whole
					// receipt.
					throw new NotSupportedException(orderItem.GetType().Name + " not supported.");
				}
			}

			// On the final receipt of an order with a stored prepayment transaction, each stored
			// prepayment becomes a negative Adv line, which lowers the total by the amount paid in
			// advance. Prepayments are stored as a JSON list of Payment. Example: a stored amount
			// of 5.00 becomes -5.00.
			if (EfstaAtPlugin.DataStorage.HasPrePaymentTransactionInOrder(order.Id) && !isPrePayment)
			{
				var prePayments = EfstaAtPlugin.DataStorage.TryGetPaymentTransaction(order.Id).PrePayments;
				foreach (var payment in JsonConvert.DeserializeObject<List<Payment>>(prePayments))
				{
					++lineIndex;
					var line = new PositionLine
					{
						Description = "Prepayment",
						Type = PositionType.Adv,
						Amount = "-" + payment.Amount,
						TaxGroup = "A",
						PositionNumber = lineIndex.ToString()
					};

					lines.Add(line);
				}
			}
			return lines;
		}

		/// <summary>
		/// Lazy iterator: it yields the Pos line, then at most one discount line. The tax group
		/// lookup and the surcharge check run only when the caller enumerates, which AddRange does
		/// at once. A negative per-entry sum is a surcharge and raises a payment error after the
		/// earlier lines were yielded.
		/// </summary>
		private static IEnumerable<PositionLine> GetOrderEntryLines(
			Guid orderEntryId,
			IProduct product,
			decimal cost,
			decimal? amount,
			decimal? price,
			decimal? taxPercent,
			int lineIndex,
			IReadOnlyList<IAppliedDiscountItem> discountItems,
			decimal resultSum)
		{
			var line = new PositionLine
			{
				Type = PositionType.Pos,
				PositionNumber = lineIndex.ToString(),
				Description = product.Name,
				Amount = cost.ToMoneyString(),
				Quantity = amount?.ToQuantityString(),
				QuantityUnit = product.MeasuringUnitName,
				Price = price?.ToMoneyString(),
				TaxGroup = GetTaxGroup(taxPercent),
				ResultSum = resultSum,
			};

			yield return line;

			// An entry with no sum in a given discount counts as zero. Positive sums are added
			// into one discount; for example, 1.00 and 0.50 from two discounts give 1.50.
			var discountSumList = discountItems.Select(
				discountItem =>
				{
					decimal discountSum;
					return discountItem.DiscountSumByOrderItemId.TryGetValue(orderEntryId, out discountSum)
						? discountSum
						: 0;
				}).ToList();

			var discount = discountSumList.Where(discountSum => discountSum > 0).Sum();
			var increase = discountSumList.Where(discountSum => discountSum < 0).Sum();

			if (discount != 0)
			{
				yield return CreateDiscountLine(lineIndex, discount, cost);
			}

			if (increase != 0)
			{
				throw new PaymentActionFailedException(EfstaAtResources.SurchargesNotAllowed);
			}
		}

		/// <summary>
		/// Amount and Percent come out negative for a discount, and Percent uses the money
		/// formatter. Example: discount 2.00 on cost 8.00 gives Amount -2.00 and Percent -25.00. A
		/// zero cost makes the division throw DivideByZeroException.
		/// </summary>
		private static PositionLine CreateDiscountLine(int lineIndex, decimal discountSum, decimal orderEntryCost)
		{
			var discountItemLine = new PositionLine
			{
				Type = PositionType.Mod,
				PositionNumber = lineIndex.ToString(),
				Description = discountSum > 0
					? EfstaAtResources.Discount
					: EfstaAtResources.Increase,

				Amount = (-discountSum).ToMoneyString(),
				Percent = ((-discountSum / orderEntryCost) * 100).ToMoneyString()
				// In order to get correct rate, we need use cost to calculate fraction, not sum
				// because a discount could be partially applied to an Item
				// and in this case Amount won't be equal to Sum and be more accurate.
			};

			return discountItemLine;
		}
		#endregion PositionLine
		#region Refund

		/// <summary>
		/// Each sale is matched to the first original position with the same description. The new
		/// line takes that position's price and tax group, but the sale's sum and amount. Missing
		/// original data, or a sale with no matching position, throws InvalidOperationException.
		/// </summary>
		private static Transaction GetRefundTransactionFromOriginal(ChequeTask chequeTask,
			TransactionInfo transactionInfo)
		{
			Transaction transaction = transactionInfo.TransactionData ?? throw new InvalidOperationException("Original transaction data is missing.");
			var positions = new List<PositionLine>();
			foreach (var sale in chequeTask.Sales)
			{
				var original = transaction.SimpleReceipt.Positions.FirstOrDefault(x => x.Description.Equals(sale.Name))
					?? throw new InvalidOperationException($"Original transaction has no position {sale.Name}.");
				var line = new PositionLine { Description = original.Description, Price = original.Price, TaxGroup = original.TaxGroup };
				line.Amount = sale.Sum.Value.ToMoneyString();
				line.Quantity = sale.Amount.Value.ToQuantityString();
				line.ResultSum = sale.Sum.Value;
				positions.Add(line);

			}
			// Lines with equal descriptions are merged by summing amount, quantity and result sum.
			// Example: two 2.50 coffee sales become one line with quantity 2 and amount 5.00.
			var groupByDescription = positions.GroupBy(p => p.Description);
			transaction.SimpleReceipt.Positions = groupByDescription.Select(p => new PositionLine()
				{
					Description = p.Key,
					Amount = p.Sum(f => f.Amount.FromMoneyStringToDecimal()).ToMoneyString(),
					Quantity = p.Sum(f => f.Quantity.FromQuantityStringToDecimal()).ToQuantityString(),
					ResultSum = p.Sum(f => f.ResultSum),
					Price = p.First().Price,
					TaxGroup = p.First().TaxGroup
				})
				.ToList();
			transaction.SimpleReceipt.TaxArray = null;
			// Counts every merged line, unlike the prototype, which counts only Pos lines.
			transaction.SimpleReceipt.PositionsCount = transaction.SimpleReceipt.Positions.Count;
			transaction.SimpleReceipt.DateTime = DateTime.Now.ToSortableString();
			return transaction;
		}

		#endregion

		#region Bill

		/// <summary>
		/// Positions come from the live order when it still exists, otherwise from the original
		/// transaction. The total is replaced by the cheque task's result sum, so it need not equal
		/// the sum of the positions. InvertTransaction runs last, after all fields are set.
		/// </summary>
		[CanBeNull]
		internal static Transaction CreateRefundBill(ChequeTask chequeTask, TransactionInfo transactionInfo,
			string reason)
		{
			var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
			Transaction transaction;
			if (order != null)
			{
				transaction = GetTransactionPrototype(order);
			}
			else
			{
				transaction = GetRefundTransactionFromOriginal(chequeTask, transactionInfo);
			}

			transaction.SimpleReceipt.Payments = GetPayments(chequeTask);
			transaction.SimpleReceipt.Payments.ForEach(p => p.PaymentGroup = "refund");
			transaction.SimpleReceipt.CustomerData = transactionInfo.CustomerData;
			transaction.SimpleReceipt.Total = chequeTask.ResultSum.ToMoneyString();

			transaction.InvertTransaction(transactionInfo, reason);
			return transaction;
		}

		/// <summary>
		/// Always builds a prototype from the order, which GetOrderById must find. For a refund,
		/// the out parameter returns the stored completion of the earlier bill, with its positions
		/// taken from the stored transaction data and a fixed reason set. A missing stored bill
		/// throws InvalidOperationException. For other bills the out value is null.
		/// </summary>
		[CanBeNull]
		internal static Transaction CreateOrderBill(BillTask billTask, out TransactionCompletion transactionCompletion)
		{
			var transaction = GetTransactionPrototype(PluginContext.Operations.GetOrderById(billTask.OrderId));
			transactionCompletion = null;
			if (billTask.IsRefund)
			{
				var billTransaction = EfstaAtPlugin.DataStorage.TryGetBillTransaction(billTask.OrderId);
				TransactionInfo transactionInfo = null;
				if (billTransaction != null)
				{
					transactionInfo = billTransaction.TransactionInfo.DeserializeFromJson<TransactionInfo>(true);
				}
				else
				{
					throw new InvalidOperationException($"There is no stored bill transaction to void for order {billTask.OrderId}.");
				}
				transactionCompletion = transactionInfo.TransactionResponseData.TraC;
				transactionCompletion.SimpleReceipt.Positions = transactionInfo.TransactionData.SimpleReceipt.Positions;
				transactionCompletion.SimpleReceipt.Reason = "Convidado recusou";
			}
			return transaction;
		}
		#endregion Bill

		#region Custom document

		/// <summary>
		/// Non-fiscal X marker with the current time and an optional operator.
		/// </summary>
		internal static Transaction PrintCustomDocumentTransaction(IUser cashier)
		{
			return new Transaction
			{
				SimpleReceipt = new SimpleReceipt()
				{
					NonFiscal = "X",
					DateTime = DateTime.Now.ToSortableString(),
					OperatorId = cashier?.Code,
					OperatorName = cashier?.Name,
				}
			};
		}
		#endregion Custom document
		#region Payments
		/// <summary>
		/// Cash payments are listed before card payments. A cash payment without a register id gets
		/// a fixed group, while a card payment without one raises a payment error naming it.
		/// </summary>
		private static List<Payment> GetPayments(ChequeTask chequeTask)
		{
			var payments = new List<Payment>();
			payments.AddRange(GetPaymentsList(chequeTask.CashPayments, param => "NU", isCash: true));
			payments.AddRange(GetPaymentsList(chequeTask.CardPayments, param => throw new PaymentActionFailedException(string.Format(EfstaAtResources.PaymentRegisterIdRequired, param))));
			return payments;
		}

		/// <summary>
		/// The callback runs only for entries whose register id is null or empty. IsCash marks the
		/// entries that change may be taken from.
		/// </summary>
		private static List<Payment> GetPaymentsList(this List<ChequePayment> chequePayments, Func<string, string> onEmptyPaymentRegisterId, bool isCash = false)
		{
			return chequePayments.Select(cp => new Payment
			{
				PaymentGroup = string.IsNullOrEmpty(cp.PaymentRegisterId) ? onEmptyPaymentRegisterId(cp.Name) : cp.PaymentRegisterId,
				Description = cp.Name,
				Amount = cp.Sum.ToMoneyString(),
				IsCash = isCash,
			}).ToList();
		}
		#endregion Payments
	}

	#region Payment item
	/// <summary>
	/// Serialized with short JSON names, and null strings are omitted. IsCash is not serialized, so
	/// payments read back from stored prepayments have it false. TypeName writes its fixed tag by
	/// default.
	/// </summary>
	internal sealed class Payment
	{
		[JsonProperty("Dsc", DefaultValueHandling = DefaultValueHandling.Ignore)]
		internal string Description { get; set; }

		[JsonProperty("Amt", DefaultValueHandling = DefaultValueHandling.Ignore)]
		internal string Amount { get; set; }

		[JsonProperty("PayG", DefaultValueHandling = DefaultValueHandling.Ignore)]
		internal string PaymentGroup { get; set; }

		[JsonIgnore] 
		internal bool IsCash { set; get; }

		[JsonProperty("_")]
		internal string TypeName { set; get; } = "Pay";
	}
	#endregion Payment item
}
