using AlsaNor.Data.Prescriptions;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>The Shorthands register's four narrow calls — read the registry, record a variant,
/// correct one, retire one. The SQL and the event vocabulary stay in the data seam.</summary>
public interface IShorthandRegistryGateway
{
    /// <summary>Active variants, most-used first.</summary>
    Task<IReadOnlyList<ShorthandRow>> ReadAsync(CancellationToken cancellationToken = default);

    /// <summary>Records a shorthand with its Arabic meaning, optional item and quantity.</summary>
    Task<Guid> CreateAsync(string code, string expansionAr, Guid? itemId, long? qtyBase,
        string notes, Guid actingAppUserId, CancellationToken cancellationToken = default);

    /// <summary>Retires a shorthand; false when the id is unknown or already retired.</summary>
    Task<bool> RetireAsync(Guid shorthandId, Guid actingAppUserId, CancellationToken cancellationToken = default);

    /// <summary>Rewrites the Arabic meaning, item link and quantity;
    /// false when the id is unknown or retired (the Retire wins against a late Edit).</summary>
    Task<bool> EditAsync(Guid shorthandId, string expansionAr, Guid? itemId, long? qtyBase,
        string notes, Guid actingAppUserId, CancellationToken cancellationToken = default);
}
