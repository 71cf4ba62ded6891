using AlsaNor.Data.Sales;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Reads the shifts open on this device through the device-local reader.
/// </summary>
public sealed class OpenShiftsGateway : IOpenShiftsGateway
{
    /// <summary>
    /// All logic lives in the reader. This class only adapts it to the interface, so the view-model
    /// can be tested without the data layer.
    /// </summary>
    private readonly OpenShiftsOnThisDeviceReader _reader;

    public OpenShiftsGateway(OpenShiftsOnThisDeviceReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        _reader = reader;
    }

    public Task<IReadOnlyList<OpenShiftOnThisDevice>> ReadAsync(Guid? signedInUserId, CancellationToken cancellationToken = default)
        => _reader.ReadAsync(signedInUserId, cancellationToken);
}
