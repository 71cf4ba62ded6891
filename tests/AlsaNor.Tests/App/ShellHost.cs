using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using AlsaNor.App;
using AlsaNor.Attendance;
using AlsaNor.Attendance.CheckIn;
using AlsaNor.Attendance.Hosting;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Sync;
using AlsaNor.Desktop.Composition;
using AlsaNor.Desktop.Services;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Hardware;
using AlsaNor.Hardware.Printing;
using AlsaNor.Tests.Data;

namespace AlsaNor.Tests.App;

/// <summary>
/// The program's services joined the way the desktop host (008 HostFactory) joins them, on a fresh database in a temp
/// data root; only what a host hands in from its window (the UI's dialogs and prompts, file and print ports) is a
/// test double. Background sync, the attendance LAN and the print queue are not started.
/// </summary>
internal sealed class ShellHost : IAsyncDisposable
{
    private readonly MainDatabaseHost _host;

    private ShellHost(MainDatabaseHost host) => _host = host;

    public T Get<T>() where T : notnull => _host.Get<T>();

    public ShellNavigator Shell => Get<ShellNavigator>();

    /// <summary>The approval PIN dialog: closed without an answer until a test types into it.</summary>
    public ShellApproval Approval => (ShellApproval)Get<IApprovalPrompter>();

    /// <summary>Registers the program's parts and the host's hand-ins on <paramref name="services"/>.</summary>
    public static void Compose(IServiceCollection services, ServiceLifetime lifetime, string dataRoot, IExportDestination? destination = null)
    {
        services.AddSyncClient(new SyncClientOptions());
        services.AddSingleton<IEnrolmentClient, EnrolmentClient>();
        services.AddSingleton<IEmployeeRotaSource, EmployeeFileRotaSource>();
        services.AddAttendanceLan(new AttendanceLanOptions { DataDirectory = Path.Combine(dataRoot, "data") });
        services.AddAlsaNorHardware(new PrinterOptions { Transport = PrinterTransportKind.Tcp, TcpHost = "127.0.0.1", TcpPort = 9 });
        services.AddAlsaNorApp(lifetime, new AlsaNorAppOptions { LogDirectory = Path.Combine(dataRoot, "logs") });

        services.AddSingleton<IHostFacts, DesktopHostFacts>();
        services.AddSingleton<IApprovalPrompter>(new ShellApproval());
        services.AddSingleton(Unused<ISaleDialogs>());
        services.AddSingleton(destination ?? Unused<IExportDestination>());
        services.AddSingleton(Unused<IGridPrinter>());
        services.AddSingleton(Unused<IImportFileSource>());
        services.AddSingleton(Unused<IFileDownloads>());
    }

    public static async Task<ShellHost> StartAsync(IExportDestination? destination = null)
    {
        var dataRoot = Path.Combine(Path.GetTempPath(), "alsanor-shell-" + Guid.NewGuid().ToString("N"));
        var host = await MainDatabaseHost.StartAsync(dataRoot, services =>
        {
            var ownStart = services.Count;
            Compose(services, ServiceLifetime.Singleton, dataRoot, destination);
            for (var i = services.Count - 1; i >= ownStart; i--)
            {
                if (services[i].ServiceType == typeof(IHostedService))
                {
                    services.RemoveAt(i);
                }
            }
        });
        return new ShellHost(host);
    }

    /// <summary>The first owner, made the way the welcome screen makes it.</summary>
    public async Task<SignedInUser> ProvisionOwnerAsync(string pin = "1234") =>
        await Get<FirstRunProvisioner>().ProvisionAsync(new FirstRunDetails("صيدلية الشفاء", "07700000000", "بغداد", pin));

    /// <summary>Picks <paramref name="user"/> on a PIN pad and types <paramref name="pin"/>, as the sign-in screen does.</summary>
    public static async Task EnterPinAsync(LoginViewModel login, Guid user, string pin)
    {
        await login.LoadUsersCommand.ExecuteAsync(null);
        login.SelectedUser = login.Users.Single(u => u.AppUserId == user);
        foreach (var digit in pin)
        {
            login.AppendDigitCommand.Execute(digit.ToString());
        }

        await login.SignInCommand.ExecuteAsync(null);
    }

    /// <summary>Waits for what an un-awaited command (the shell's async navigations) sets.</summary>
    public static async Task UntilAsync(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++)
        {
            await Task.Delay(25);
        }

        Assert.True(done());
    }

    public async ValueTask DisposeAsync()
    {
        var dataRoot = _host.DataRoot;
        await _host.DisposeAsync();
        Attendance.AttendanceRig.ClearPool(Path.Combine(dataRoot, "data"));
        MainDatabaseHost.Delete(dataRoot);
    }

    private static T Unused<T>() where T : class => DispatchProxy.Create<T, ShellUnusedPort>();

}

/// <summary>The approval PIN dialog: answers with <see cref="Answer"/>, or closes without one while it is null.</summary>
internal sealed class ShellApproval : IApprovalPrompter
{
    public (Guid UserId, string Pin)? Answer { get; set; }

    public Task<(Guid UserId, string Reason)?> PromptAsync(string promptAr) =>
        Task.FromResult<(Guid UserId, string Reason)?>(Answer);
}

/// <summary>A host port the test never reaches; any call fails the test.</summary>
public class ShellUnusedPort : DispatchProxy
{
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
        throw new NotSupportedException(targetMethod?.Name + " is not part of this test.");
}
