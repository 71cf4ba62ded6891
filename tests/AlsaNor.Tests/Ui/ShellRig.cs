using Bunit;
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Attendance.CheckIn;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Sync;
using AlsaNor.Desktop.Composition;
using AlsaNor.Tests.App;
using AlsaNor.Tests.Data;
using AlsaNor.Ui.Infrastructure;
using AlsaNor.Ui.Shell;
using AlsaNor.Ui.Web;

namespace AlsaNor.Tests.Ui;

/// <summary>
/// The browser shell as the web host composes it: the host's registration lines (009_AlsaNorWeb/src/Program.cs)
/// on a temp data root, one circuit's scope, and CareApp rendered with a session built the way WebRoot builds it.
/// </summary>
internal sealed class ShellRig : IAsyncDisposable
{
    private readonly MainDatabaseHost _host;
    private readonly AsyncServiceScope _scope;

    private ShellRig(MainDatabaseHost host, SignedInUser? owner)
    {
        _host = host;
        Owner = owner;
        _scope = host.Services.CreateAsyncScope();
        // The circuit's work reaches a real database: a loaded machine may take longer than bUnit's one second.
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        Context.JSInterop.Mode = JSRuntimeMode.Loose;
        Context.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
        Shell = Context.Render<CareApp>(p => p.Add(x => x.Session, new CareSession(_scope.ServiceProvider)));
    }

    public BunitContext Context { get; } = new();

    public IRenderedComponent<CareApp> Shell { get; }

    /// <summary>The provisioned owner, when the rig was started with one.</summary>
    public SignedInUser? Owner { get; }

    public T Get<T>() where T : notnull => _host.Get<T>();

    /// <param name="withOwner">Provision the pharmacy and its owner (PIN 1234) before the page opens.</param>
    public static async Task<ShellRig> StartAsync(bool withOwner)
    {
        var dataRoot = Path.Combine(Path.GetTempPath(), "alsanor-web-" + Guid.NewGuid().ToString("N"));
        var host = await MainDatabaseHost.StartAsync(dataRoot, services =>
        {
            services.AddSingleton<IEnrolmentClient, EnrolmentClient>();
            services.AddSyncClient(new SyncClientOptions());
            services.AddTillServices();
            services.AddSingleton<IEmployeeRotaSource, EmployeeFileRotaSource>();
            services.AddAlsaNorWebScreens(dataRoot, Path.Combine(dataRoot, "logs"));
        });
        // As the web host does after its build.
        await host.Services.EnsureAttendanceTablesAsync();
        SignedInUser? owner = withOwner
            ? await host.Get<FirstRunProvisioner>().ProvisionAsync(new FirstRunDetails("صيدلية الشفاء", "07700000000", "بغداد", "1234"))
            : null;
        return new ShellRig(host, owner);
    }

    /// <summary>Seeds an item sold by the piece at <paramref name="price"/> (minor units) with a barcode, and one batch of <paramref name="qty"/> on the shelf.</summary>
    public Task<Guid> StockItemAsync(string nameAr, string barcode, long price, long qty) =>
        TillRig.StockItemAsync(_host, Owner!.AppUserId, nameAr, barcode, price, qty);

    /// <summary>Presses a button of the page by its text, as a user would.</summary>
    public void Click(string text, string scope = "button") =>
        Shell.WaitForAssertion(() => Shell.FindAll(scope).First(b => b.TextContent.Trim() == text).Click());

    /// <summary>The owner signs in on the sign-in screen with the PIN pad.</summary>
    public void SignIn()
    {
        Click("المالك", ".user-tile");
        foreach (var digit in "1234") Click(digit.ToString());
        Click("دخول");
        Shell.WaitForElement(".rail");
    }

    /// <summary>Returns to a locked till: the PIN typed on the keyboard, then Enter.</summary>
    public void Unlock()
    {
        Click("المالك", ".lock-veil .user-tile");
        Shell.Find(".lock-veil .pin-box").Input("1234");
        Shell.Find(".lock-veil .pin-box").KeyDown(new Microsoft.AspNetCore.Components.Web.KeyboardEventArgs { Key = "Enter" });
    }

    /// <summary>Opens a rail entry, the «المزيد» drawer first when the entry sits in it.</summary>
    public void Open(string railText)
    {
        if (!Shell.FindAll(".rail .btn-rail").Any(b => b.TextContent.Trim() == railText)) Click("المزيد", ".rail .btn-rail");
        Click(railText, ".rail .btn-rail");
    }

    /// <summary>The owner approves the open «موافقة صيدلاني» dialog with the PIN.</summary>
    public void Approve()
    {
        Shell.WaitForElement(".dialog input[type=password]").Input("1234");
        Click("موافقة", ".dialog button");
    }

    /// <summary>The key of the screen the shell shows.</summary>
    public string? CurrentScreenKey => _scope.ServiceProvider.GetRequiredService<ShellNavigator>().CurrentScreen?.Key;

    public async ValueTask DisposeAsync()
    {
        await Context.DisposeAsync();
        await _scope.DisposeAsync();
        await _host.DisposeAsync();
    }
}
