/*
 * Builds NetsEasy order lines that put a whole minor-unit amount into a single tax-free line of
 * quantity one. MakeSummaryItems wraps one such line, named after the order number, in a list.
 */
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;

public static class NetsEasyOrderItemsBuilder
{
    public static NetsEasyOrderItem MakeFlatItem(string reference, string name, long amountMinor)
    {
        return new NetsEasyOrderItem
        {
            Reference = NetsEasyTextHelper.CleanReference(reference, NetsEasyDefaults.DefaultItemReference,
                NetsEasyDefaults.TextMaxLength),
            Name = NetsEasyTextHelper.CleanReference(name, reference, NetsEasyDefaults.TextMaxLength),
            Quantity = decimal.One,
            Unit = NetsEasyDefaults.DefaultUnit,
            UnitPrice = NetsEasyAmount.ToInt32(amountMinor),
            TaxRate = 0,
            TaxAmount = 0,
            NetTotalAmount = NetsEasyAmount.ToInt32(amountMinor),
            GrossTotalAmount = NetsEasyAmount.ToInt32(amountMinor)
        };
    }

    public static List<NetsEasyOrderItem> MakeSummaryItems(string orderNumber, long amountMinor)
    {
        // Example: order number " 1001 " gives the summary prefix, a space and "1001"; a blank
        // number uses the default summary name.
        var name = string.IsNullOrWhiteSpace(orderNumber)
            ? NetsEasyDefaults.DefaultOrderSummaryName
            : $"{NetsEasyDefaults.SummaryItemNamePrefix} {orderNumber.Trim()}";

        return new List<NetsEasyOrderItem>
        {
            MakeFlatItem(NetsEasyDefaults.SummaryItemReference, name, amountMinor)
        };
    }
}
