using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using AlsaNor.Data.Integrity;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Search;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.MainDatabase;

/// <summary>
/// Brings the main database to a ready state before anything else is allowed
/// to read or write it: file preparation, schema migrations, first-run seeding
/// and setting defaults, search-key rebuilds, the device's wire id, the sync
/// state and the startup integrity checks — in that order, because the schema
/// has to exist before rows can be written into it.
///
/// Registered as a hosted service, so the host's own lifetime ordering is what
/// guarantees this has finished before any interactive startup step runs.
/// </summary>
public sealed class MainDatabaseHostedService : IHostedService
{
    private readonly IMainDbWriteGate _gate;
    private readonly MainDatabaseOptions _options;
    private readonly SchemaMigrator _migrator;
    private readonly MainDatabaseSeeder _seeder;
    private readonly IntegrityAuditService _integrity;
    private readonly ISyncGateWriter _gateWriter;
    private readonly ItemStore _items;
    private readonly SoundKeyRebuild _soundKeys;
    private readonly ItemSearchDocRebuild _searchDocs;
    private readonly ILogger<MainDatabaseHostedService> _logger;

    /// <exception cref="ArgumentNullException">Any argument is <see langword="null"/>.</exception>
    public MainDatabaseHostedService(
        IMainDbWriteGate gate,
        MainDatabaseOptions options,
        SchemaMigrator migrator,
        MainDatabaseSeeder seeder,
        IntegrityAuditService integrity,
        ISyncGateWriter gateWriter,
        ItemStore items,
        SoundKeyRebuild soundKeys,
        ItemSearchDocRebuild searchDocs,
        ILogger<MainDatabaseHostedService> logger)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(migrator);
        ArgumentNullException.ThrowIfNull(seeder);
        ArgumentNullException.ThrowIfNull(integrity);
        ArgumentNullException.ThrowIfNull(gateWriter);
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(soundKeys);
        ArgumentNullException.ThrowIfNull(searchDocs);
        ArgumentNullException.ThrowIfNull(logger);
        _gate = gate;
        _options = options;
        _migrator = migrator;
        _seeder = seeder;
        _integrity = integrity;
        _gateWriter = gateWriter;
        _items = items;
        _soundKeys = soundKeys;
        _searchDocs = searchDocs;
        _logger = logger;
    }

    /// <remarks>
    /// Prepares the file header first, then the schema, then the seed; the
    /// rebuilds, the device identity, the sync state and the integrity checks
    /// follow.
    /// </remarks>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The bootstrap opens its own connection with this string, not through the gate, because
        // it must run before the schema exists.
        string connectionString = MainDatabasePaths.ConnectionStringFor(_options.DataRoot);

        await MainDatabaseBootstrap.PrepareFileAsync(connectionString, cancellationToken).ConfigureAwait(false);
        // Each step awaits the last; reordering breaks it, as the seed writes into tables the
        // migrator creates.
        int applied = await _migrator.MigrateAsync(cancellationToken).ConfigureAwait(false);
        bool seeded = await _seeder.SeedIfEmptyAsync(cancellationToken).ConfigureAwait(false);
        int settingsAdded = await _seeder.ApplySettingDefaultsAsync(cancellationToken).ConfigureAwait(false);

        // A pass over existing rows, so rows whose sound key is empty or stale
        // get one before anything searches.
        (string soundKeysRebuilt, int? itemsWithoutSoundKey) = await RefreshSoundKeysAsync(cancellationToken)
            .ConfigureAwait(false);

        // After the seed, which is where the word lists the search reads from
        // are put in.
        string searchDocsRebuilt = await RefreshSearchDocsAsync(cancellationToken).ConfigureAwait(false);

        // Runs after the seed, which creates the device row; before it, this throws because no row
        // has is_this_device = 1.
        await DeviceIdentity.EnsureWireIdAsync(_gate, cancellationToken).ConfigureAwait(false);

        // Seeded or already-present, the sync state has to match the database
        // on disk.
        await _gateWriter.SynchroniseFromDatabaseAsync(cancellationToken).ConfigureAwait(false);

        // seeded is passed so the checks can tell a freshly created database from one that already
        // held data.
        await _integrity.RunStartupChecksAsync(seeded, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation(
            "Main database ready at schema version {Version}. Migrations applied: {Applied}. " +
            "Seeded: {Seeded}. Setting defaults added: {SettingsAdded}. Sound keys, per table " +
            "that carries one — filled or corrected, and how many names fold to no key at all: " +
            "{SoundKeysRebuilt}. Items not reachable by a phonetic search: {ItemsWithoutSoundKey} " +
            "— null when the pass failed, which the warning above then records. Search docs — a " +
            "FILLED one is an item that was not in items_fts or items_tri at all: {SearchDocsRebuilt}.",
            42, applied, seeded, settingsAdded, soundKeysRebuilt, itemsWithoutSoundKey, searchDocsRebuilt);
    }

    /// <summary>
    /// Once per launch: rebuilds the sound keys and counts the items still
    /// without one.
    /// </summary>
    /// <returns>
    /// What was rebuilt, in words; and how many items are not reachable
    /// by a phonetic search. <c>"did not run"</c> and null when the pass
    /// itself failed.
    /// </returns>
    private async Task<(string Rebuilt, int? ItemsWithoutSoundKey)> RefreshSoundKeysAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            ImmutableArray<SoundKeyTableRebuild> rebuilt = await _soundKeys.RunAsync(cancellationToken)
                .ConfigureAwait(false);

            int notReachable = await _items.CountItemsWithoutSoundKeyAsync(cancellationToken)
                .ConfigureAwait(false);

            return (SoundKeyRebuild.Describe(rebuilt), notReachable);
        }
        catch (Exception error)
        {
            // Says what is unsafe, in general terms. The exception is the
            // diagnostic channel's to carry.
            _logger.LogWarning(error,
                "The sound-key rebuild did not run. Rows whose key is still empty or stale " +
                "cannot be found by typing how the name sounds; every other search channel " +
                "is unaffected, and the next launch tries again.");

            // Null rather than zero, so the log does not read as "every item is reachable" when
            // the count was never taken.
            return ("did not run", null);
        }
    }

    /// <summary>
    /// Once per launch, after the seed put the stopword list in. That order is
    /// the point: a database without a list has no stopword fold to index
    /// around.
    /// </summary>
    /// <returns>
    /// What was filled and what was corrected, in words. <c>"did not run"</c>
    /// when the pass itself failed — which is never worth losing this launch to.
    /// </returns>
    private async Task<string> RefreshSearchDocsAsync(CancellationToken cancellationToken)
    {
        // Like the sound-key pass, a failure is logged and startup carries on with the remaining
        // steps.
        try
        {
            ItemSearchDocRebuildReport result = await _searchDocs.RunAsync(cancellationToken).ConfigureAwait(false);
            return ItemSearchDocRebuild.Describe(result);
        }
        catch (Exception error)
        {
            // Says what is unsafe, in general terms. The exception is the
            // diagnostic channel's to carry.
            _logger.LogWarning(error,
                "The item_search_docs rebuild did not run. An item with no doc row is outside items_fts and " +
                "items_tri, so it cannot be found by a word, by a substring or by a near-miss; the prefix, " +
                "stock-code and phonetic channels are unaffected, and the next launch tries again.");

            return "did not run";
        }
    }

    /// <remarks>
    /// Stop has to survive a token that already cancelled: an interrupted
    /// <c>PRAGMA optimize</c> costs nothing but stale planner statistics, so
    /// a failure is logged and shutdown carries on.
    /// </remarks>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The token may already be cancelled at shutdown; that surfaces as an exception caught
            // below.
            await _integrity.OptimizeOnShutdownAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            _logger.LogWarning(error,
                "PRAGMA optimize did not run at shutdown. The planner statistics are stale; " +
                "nothing else is affected and the application is still closing.");
        }
    }
}
