using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using Velopack;

namespace AlsaNor.Desktop;

public static class Program
{
    /// <summary>
    /// Guard flag: OverrideMetadata throws if it is called twice for the same type, so the setup
    /// runs at most once per process.
    /// </summary>
    private static bool _cultureConfigured;

    /// <summary>
    /// The data root holding the lock file and the logs. It is resolved BEFORE the
    /// single-instance guard acquires and BEFORE the host is built, so the lock file
    /// and the data always live beside each other. The default is under
    /// <c>%ProgramData%</c> ("All users").
    /// </summary>
    public static string DataRoot { get; private set; } = SingleInstanceGuard.DefaultDataRoot;

    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack must be the first thing the process does: on install, uninstall
        // and update hooks it handles the launch itself and exits.
        VelopackApp.Build().Run();

        // Resolved before the guard and before App exists, because App.OnStartup reads DataRoot to
        // build the host.
        DataRoot = ReadDataRoot(args) ?? SingleInstanceGuard.DefaultDataRoot;
        var outcome = SingleInstanceGuard.TryAcquire(DataRoot, out var instanceGuard);
        if (outcome == SingleInstanceOutcome.AlreadyRunning)
        {
            MessageBox.Show(
                "التطبيق يعمل بالفعل على هذا الجهاز.",
                "CARE", MessageBoxButton.OK, MessageBoxImage.Information,
                MessageBoxResult.OK, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            return 1;
        }

        if (outcome == SingleInstanceOutcome.DataRootUnusable)
        {
            MessageBox.Show(
                "تعذّر الوصول إلى مجلد بيانات البرنامج على هذا الجهاز.\n\n"
                + "يرجى التأكد من صلاحيات حسابك في ويندوز، أو تسجيل الدخول بحساب المسؤول"
                + " وتشغيل البرنامج مرة واحدة لإصلاح الصلاحيات، ثم إعادة المحاولة."
                + " إن استمرت المشكلة يرجى التواصل مع الدعم الفني.",
                "CARE", MessageBoxButton.OK, MessageBoxImage.Error,
                MessageBoxResult.OK, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            return 1;
        }

        using (instanceGuard)
        {
            // The guard is released only when the message loop ends.
            ConfigureArabicCulture();
            var app = new App();
            app.InitializeComponent();
            // Main's exit code is app.Run()'s, so Shutdown(exitCode: 1) in OnStartup reaches the
            // caller.
            return app.Run();
        }
    }

    private static string? ReadDataRoot(string[] args)
    {
        var index = Array.IndexOf(args, "--data-root");
        // A missing flag, a flag in last position, or a blank value all fall back to the default
        // root; a relative path is resolved against the current directory.
        if (index < 0 || index + 1 >= args.Length
            || string.IsNullOrWhiteSpace(args[index + 1]))
        {
            return null;
        }

        return Path.GetFullPath(args[index + 1]);
    }

    internal static void ConfigureArabicCultureForTest()
    {
        ConfigureArabicCulture();
    }

    /// <summary>
    /// Sets the thread cultures AND the process-wide XAML default culture to
    /// Arabic (Egypt) with the Gregorian calendar. Digit substitution is disabled
    /// so that formatted numbers keep their digits as written.
    /// </summary>
    private static void ConfigureArabicCulture()
    {
        if (_cultureConfigured)
        {
            return;
        }

        _cultureConfigured = true;

        var culture = new CultureInfo("ar-EG");
        // The culture's native digit preference is overridden so that numbers keep their digits as
        // written.
        culture.NumberFormat.DigitSubstitution = DigitShapes.None;
        // Set explicitly to the Gregorian calendar so dates are formatted with it.
        culture.DateTimeFormat.Calendar = new GregorianCalendar();

        // The defaults cover threads created later; the current-thread lines cover the UI thread
        // already running.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;

        var language = XmlLanguage.GetLanguage(culture.IetfLanguageTag);
        // WPF elements otherwise default to en-US regardless of the thread culture; this makes
        // bindings and formatting in XAML use ar-EG.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(language));
        FrameworkContentElement.LanguageProperty.OverrideMetadata(
            typeof(System.Windows.Documents.TextElement),
            new FrameworkPropertyMetadata(language));
    }
}
