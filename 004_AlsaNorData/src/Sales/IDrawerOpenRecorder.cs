namespace AlsaNor.Data.Sales;

/// <summary>Records a cash-drawer kick before the drawer is opened.</summary>
public interface IDrawerOpenRecorder
{
    /// <summary>Writes the drawer-open trail; the drawer may open only after this returns.</summary>
    Task RecordAsync(DrawerKickRequest request, CancellationToken cancellationToken = default);
}
