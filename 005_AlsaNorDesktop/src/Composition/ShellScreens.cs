/*
 * Holds the shell's screen keys as compile-time string constants, so callers share one literal per
 * key, and a misspelt member name fails to compile where a misspelt string would not. Const values
 * are inlined into the assemblies that use them, so changing a value needs those assemblies
 * rebuilt.
 */
namespace AlsaNor.Desktop.Composition;

/// <summary>
/// The screen keys the shell navigates by — one string per key.
/// </summary>
public static class ShellScreens
{
    /// <summary>
    /// Each value equals its constant's name, so nameof(ShellScreens.Login) yields the same text as
    /// ShellScreens.Login; keep the two matched when adding a screen.
    /// </summary>
    public const string Login = "Login";
    public const string Welcome = "Welcome";
    public const string Dashboard = "Dashboard";
    public const string Sale = "Sale";
    public const string Inventory = "Inventory";
    public const string Debts = "Debts";
    public const string Cashbox = "Cashbox";
    public const string Shift = "Shift";
    public const string Staff = "Staff";
    public const string Prescriptions = "Prescriptions";
    public const string Import = "Import";
    public const string Branches = "Branches";
    public const string Reports = "Reports";
    public const string Sync = "Sync";
    public const string Enrolment = "Enrolment";
    public const string Support = "Support";
    public const string Backup = "Backup";
    public const string Alerts = "Alerts";
    public const string Users = "Users";
    public const string Settings = "Settings";
}
