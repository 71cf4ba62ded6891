/*
 * Declares record shapes for debtor balances and for customer statement lines, with amounts and
 * running balances in minor units.
 */
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Reports;

public sealed record DebtorRow(Guid CustomerId, string CustomerCode, string FullName, string Phone, long BalanceMinor);

public sealed record StatementRow(
    long OccurredAtUtc, string BusinessDate, string Kind, string Reference, long AmountMinor, long RunningBalanceMinor);
