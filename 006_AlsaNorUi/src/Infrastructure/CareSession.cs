using AlsaNor.App;
using Microsoft.Extensions.DependencyInjection;

namespace AlsaNor.Ui.Infrastructure;

/// <summary>
/// One window's (or one browser circuit's) view of the app: its services, the host it runs in, and
/// the key router and dialog stack its registrations give it. Each root builds its own and hands it
/// down as a fixed cascading value.
/// </summary>
public sealed class CareSession
{
    private readonly IServiceProvider _services;

    public CareSession(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);
        _services = services;
        Host = services.GetRequiredService<IHostFacts>();
    }

    /// <summary>Where the shell runs: the native window or a browser.</summary>
    public IHostFacts Host { get; }

    public bool IsWeb => Host.IsWeb;

    /// <summary>A service the session cannot do without.</summary>
    public T Get<T>() where T : notnull => Find<T>()
        ?? throw new InvalidOperationException($"{typeof(T).Name} is not registered.");

    /// <summary>A service only some hosts provide, or null.</summary>
    public T? Find<T>() => _services.GetService<T>();
}
