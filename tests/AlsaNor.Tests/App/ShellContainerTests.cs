using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Tests.App;

public sealed class ShellContainerTests
{
    /// <summary>
    /// AddAlsaNorApp over the data, sync and hardware registrations resolves every service it registers, as the
    /// desktop (singleton) and the web host (scoped) build it, with scopes and the whole graph validated on build.
    /// </summary>
    [Theory]
    [InlineData(ServiceLifetime.Singleton)]
    [InlineData(ServiceLifetime.Scoped)]
    public async Task Every_registration_resolves(ServiceLifetime lifetime)
    {
        var dataRoot = Path.Combine(Path.GetTempPath(), "alsanor-shell-" + Guid.NewGuid().ToString("N"));
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IClock, SystemClock>();
        services.AddMainDatabase(new MainDatabaseOptions { DataRoot = dataRoot });
        var appStart = services.Count;
        ShellHost.Compose(services, lifetime, dataRoot);
        var registered = services.Skip(appStart).Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition).Distinct().ToList();

        await using (var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true }))
        await using (var scope = provider.CreateAsyncScope())
        {
            foreach (var type in registered)
            {
                Assert.NotNull(scope.ServiceProvider.GetRequiredService(type));
            }
        }

        MainDatabasePaths.ClearPooledHandlesFor(dataRoot);
        Attendance.AttendanceRig.ClearPool(Path.Combine(dataRoot, "data"));
        Directory.Delete(dataRoot, recursive: true);
    }
}
