/*
 * Immutable positional record with value equality, holding a sale return's identifier, return
 * number and refund total.
 */
using System;

namespace AlsaNor.Data.Sales;

public sealed record SaleReturnResult(Guid SaleReturnId, string ReturnNumber, long TotalRefundMinor);
