using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Sync.Wire;

namespace AlsaNor.Data.Sync;

/// <summary>
/// SQLite's implementation of the pull channel: applies the pulled records to the local tables
/// and reports where it has got to.
/// </summary>
public sealed partial class SyncPullChannel : ISyncPullChannel
{
    /// <summary>
    /// What a page did, for the handler's log lines and its counters.
    /// </summary>
    internal sealed class PageApplication
    {
        public int AlreadySeen  { get; set; }
        public int OwnEchoes    { get; set; }
        public int Recorded     { get; set; }

        public int MasterApplied { get; set; }
        public int MoneyApplied  { get; set; }

        public int  ConflictsRaised { get; set; }
        public int  Unprojected     { get; set; }
        public int  Malformed       { get; set; }
        public int  Refused         { get; set; }
        public int  RowAlreadyPresent { get; set; }

        /// <summary>
        /// A copy of the counters; the touched and negative sets are not copied.
        /// </summary>
        public PageApplication Snapshot()
        {
            // Only the counters are copied, so restoring from this snapshot leaves TouchedBatches,
            // TouchedCustomers and NegativeBatches as they are, including entries added after it
            // was taken.
            return new PageApplication
            {
                AlreadySeen = AlreadySeen,
                OwnEchoes = OwnEchoes,
                Recorded = Recorded,
                MasterApplied = MasterApplied,
                MoneyApplied = MoneyApplied,
                ConflictsRaised = ConflictsRaised,
                Unprojected = Unprojected,
                Malformed = Malformed,
                Refused = Refused,
                RowAlreadyPresent = RowAlreadyPresent,
            };
        }

        /// <summary>
        /// Puts the counters back to the values held by <paramref name="snapshot"/>.
        /// </summary>
        public void RestoreTo(PageApplication snapshot)
        {
            // Throws before any counter is written, so a null snapshot never leaves the counters
            // half restored.
            ArgumentNullException.ThrowIfNull(snapshot);
            // Each counter is overwritten rather than added to, so anything counted after the
            // snapshot is discarded.
            AlreadySeen = snapshot.AlreadySeen;
            OwnEchoes = snapshot.OwnEchoes;
            Recorded = snapshot.Recorded;
            MasterApplied = snapshot.MasterApplied;
            MoneyApplied = snapshot.MoneyApplied;
            ConflictsRaised = snapshot.ConflictsRaised;
            Unprojected = snapshot.Unprojected;
            Malformed = snapshot.Malformed;
            Refused = snapshot.Refused;
            RowAlreadyPresent = snapshot.RowAlreadyPresent;
        }

        /// <summary>
        /// A set, so a batch touched by several records in one page is held once.
        /// </summary>
        public HashSet<Guid> TouchedBatches { get; } = new();

        public HashSet<Guid> TouchedCustomers { get; } = new();

        /// <summary>
        /// A list, unlike the two sets above, so it keeps insertion order and any repeated entries.
        /// </summary>
        public List<Guid> NegativeBatches { get; } = new();
    }

    private readonly partial record struct LocalCashSession
    {
        /// <summary>
        /// The order of these out parameters fixes the positional order a deconstruction assigns;
        /// the two amounts are nullable and come through as null when unset.
        /// </summary>
        public void Deconstruct(
            out string Status, out long UpdatedAtUtc, out long? CountedCashAmount, out long? VarianceAmount)
        {
            Status = this.Status;
            UpdatedAtUtc = this.UpdatedAtUtc;
            CountedCashAmount = this.CountedCashAmount;
            VarianceAmount = this.VarianceAmount;
        }
    }

    private readonly record struct LocalSale(string Status, long TotalAmount, long UpdatedAtUtc);

    private readonly record struct LocalMoneyRow(long Amount, long CreatedAtUtc);

    private readonly record struct LocalItem(long RowVersion, long UpdatedAtUtc);
}
