/*
 * Fills an empty employee store with a fixed list of names, giving each a random, distinct
 * four-digit PIN, and returns the name and PIN pairs. The sync and async entry points share
 * GenerateSeeds. Both return an empty list without writing anything when the store already has an
 * employee.
 */
namespace AlsaNor.Attendance.Employees;

public static class EmployeeSeedData
{
    public static readonly IReadOnlyList<string> Names =
    [
        "سارة حسن",
        "عمر خالد",
        "ليلى يوسف"
    ];

    public static IReadOnlyList<SeedEmployee> SeedIfEmpty(EmployeeStore store, long nowUnixMs)
    {
        ArgumentNullException.ThrowIfNull(store);

        if (store.HasAny())
        {
            return Array.Empty<SeedEmployee>();
        }

        var seeds = GenerateSeeds();
        foreach (var seed in seeds)
        {
            // Every seeded employee gets the same creation timestamp.
            store.Create(seed.FullName, seed.Pin, nowUnixMs);
        }

        return seeds;
    }

    public static async Task<IReadOnlyList<SeedEmployee>> SeedIfEmptyAsync(
        EmployeeStore store,
        long nowUnixMs,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(store);

        if (await store.HasAnyAsync(cancellationToken).ConfigureAwait(false))
        {
            return Array.Empty<SeedEmployee>();
        }

        var seeds = GenerateSeeds();
        foreach (var seed in seeds)
        {
            await store.CreateAsync(seed.FullName, seed.Pin, nowUnixMs, cancellationToken)
                .ConfigureAwait(false);
        }

        return seeds;
    }

    private static IReadOnlyList<SeedEmployee> GenerateSeeds()
    {
        var usedPins = new HashSet<string>(StringComparer.Ordinal);
        var seeds = new List<SeedEmployee>(Names.Count);

        foreach (var name in Names)
        {
            string pin;
            // Each draw repeats until HashSet.Add accepts a PIN not yet used in this batch. PINs
            // are distinct only within this batch, not against the store. With 10,000 possible
            // values and three names, only a few retries are ever likely.
            do
            {
                pin = GeneratePin();
            } while (!usedPins.Add(pin));

            seeds.Add(new SeedEmployee(name, pin));
        }

        return seeds;
    }

    /// <summary>
    /// The upper bound of GetInt32 is exclusive, so values run from 0 to 9999. "D4" zero-pads them,
    /// so 42 becomes "0042". The invariant culture keeps the digits the same on any system locale.
    /// </summary>
    private static string GeneratePin() =>
        System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 10000)
            .ToString("D4", System.Globalization.CultureInfo.InvariantCulture);

    public sealed record SeedEmployee(string FullName, string Pin);
}
