namespace AlsaNor.Attendance.Networking;

/// <summary>
/// Picks the LAN address the kiosk QR advertises: the manual override when one is set, else the
/// first interface with a default gateway (the pharmacy's own network), else the first interface
/// at all. With none, <see cref="Current"/> carries <see cref="IpAddressCodec.NoAddress"/>.
/// Re-reads the interfaces whenever the OS reports an address change and raises
/// <see cref="Changed"/> when the chosen endpoint moves.
/// </summary>
public sealed class LanEndpointProvider : ILanEndpointProvider, IDisposable
{
    private static readonly NetworkInterfaceSnapshot NoInterface = new(string.Empty, string.Empty, IpAddressCodec.NoAddress, false);

    private readonly ILanInterfaceEnumerator _enumerator;
    private readonly INetworkChangeSource _changes;
    private readonly Lock _gate = new();
    private IReadOnlyList<NetworkInterfaceSnapshot> _candidates = [];
    private NetworkInterfaceSnapshot _current = NoInterface;
    private uint? _manualOverrideIpv4;

    public LanEndpointProvider(ILanInterfaceEnumerator enumerator, INetworkChangeSource changes)
    {
        ArgumentNullException.ThrowIfNull(enumerator);
        ArgumentNullException.ThrowIfNull(changes);
        _enumerator = enumerator;
        _changes = changes;
        _changes.AddressChanged += OnAddressChanged;
    }

    public event EventHandler? Changed;

    public NetworkInterfaceSnapshot Current
    {
        get { lock (_gate) { return _current; } }
    }

    public IReadOnlyList<NetworkInterfaceSnapshot> Candidates
    {
        get { lock (_gate) { return _candidates; } }
    }

    public uint? ManualOverrideIpv4
    {
        get { lock (_gate) { return _manualOverrideIpv4; } }
        set
        {
            bool changed;
            lock (_gate)
            {
                _manualOverrideIpv4 = value;
                changed = Select();
            }

            if (changed)
                Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Refresh()
    {
        IReadOnlyList<NetworkInterfaceSnapshot> candidates = _enumerator.Enumerate();
        bool changed;
        lock (_gate)
        {
            _candidates = candidates;
            changed = Select();
        }

        if (changed)
            Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => _changes.AddressChanged -= OnAddressChanged;

    private void OnAddressChanged(object? sender, EventArgs e) => Refresh();

    /// <summary>Caller holds _gate. True when the chosen endpoint is now a different one.</summary>
    private bool Select()
    {
        NetworkInterfaceSnapshot next = _manualOverrideIpv4 is { } manual
            ? new NetworkInterfaceSnapshot("manual", string.Empty, manual, false)
            : _candidates.FirstOrDefault(static c => c.HasGateway) ?? _candidates.FirstOrDefault() ?? NoInterface;
        bool changed = next != _current;
        _current = next;
        return changed;
    }
}
