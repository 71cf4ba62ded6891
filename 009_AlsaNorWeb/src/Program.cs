using AlsaNor.Attendance.CheckIn;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sync;
using AlsaNor.Ui.Web;
using AlsaNor.Web.Components;

// The web host: the program's start on a machine without the WPF window. It composes the data,
// sync-client and till services the desktop HostFactory composes (with what runs off Windows),
// then the web screens, and serves the shell (CareApp) to the browser over interactive server
// rendering. Options: --urls and --DataRoot (the folder holding the database, settings and logs).
var builder = WebApplication.CreateBuilder(args);
// Run from the source tree in any environment, the framework's and the UI library's static files
// (blazor.web.js among them) are served from where the build left them.
builder.WebHost.UseStaticWebAssets();

var dataRoot = Path.GetFullPath(builder.Configuration["DataRoot"] is { Length: > 0 } configured
    ? configured
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlsaNor"));
var logDirectory = Path.Combine(dataRoot, "logs");
Directory.CreateDirectory(logDirectory);

builder.Services.AddRazorComponents().AddInteractiveServerComponents();

// As HostFactory, except the credential store and device facts: DPAPI and the Windows machine id
// exist on Windows only, so AddSyncClient's own defaults stand (credentials kept in memory for the
// process, device facts unknown).
builder.Services.AddSingleton<IClock, SystemClock>();
builder.Services.AddMainDatabase(new MainDatabaseOptions { DataRoot = dataRoot });
builder.Services.AddSingleton<IEnrolmentClient, EnrolmentClient>();
builder.Services.AddSyncClient(new SyncClientOptions());
builder.Services.AddTillServices();
builder.Services.AddSingleton<IEmployeeRotaSource, EmployeeFileRotaSource>();

builder.Services.AddAlsaNorWebScreens(dataRoot, logDirectory);

var app = builder.Build();

// AddAlsaNorWebScreens leaves out the attendance LAN service, whose start makes the attendance tables.
await app.Services.EnsureAttendanceTablesAsync();

app.UseAntiforgery();
// The shell's «خروج من الصيدلية» link: leaving the page ends its circuit, and with it the signed-in
// session, so the browser comes back to the sign-in screen.
app.MapGet("/logout", () => Results.Redirect("/"));
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();
