using System;
using System.IO;

namespace AlsaNor.Desktop;

/// <summary>
/// Keeps the machine to ONE running copy over a data root.
///
/// The lock file is NOT next to the executable — that directory differs per
/// installation layout — but under the data root, which every layout shares.
///
/// The lock is a file opened exclusively and deleted on close, so the OS
/// releases it when the holding process exits. A sharing or lock violation
/// while opening it means another copy holds the root.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    /// <summary>
    /// HRESULTs for ERROR_SHARING_VIOLATION (32) and ERROR_LOCK_VIOLATION (33), matched against
    /// IOException.HResult.
    /// </summary>
    private const int ErrorSharingViolation = unchecked((int)0x80070020);
    private const int ErrorLockViolation = unchecked((int)0x80070021);

    private readonly FileStream _handle;

    private SingleInstanceGuard(FileStream handle, string lockFilePath)
    {
        _handle = handle;
        LockFilePath = lockFilePath;
    }

    public string LockFilePath { get; }

    /// <summary>
    /// The "All users" default root. Used when no <c>--data-root</c> argument
    /// has supplied one.
    /// </summary>
    public static string DefaultDataRoot { get; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "AlsaNor");

    public static string LockFileFor(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        // For example the root C:\Data gives C:\Data\data\app.lock.
        return Path.Combine(dataRoot, "data", "app.lock");
    }

    /// <summary>
    /// Tries to take the lock over <paramref name="dataRoot"/>. The
    /// <paramref name="guard"/> is non-null only when the outcome is
    /// <see cref="SingleInstanceOutcome.Acquired"/>; on every other outcome it
    /// is <c>null</c> and the caller must exit without starting a second copy.
    /// </summary>
    public static SingleInstanceOutcome TryAcquire(string dataRoot, out SingleInstanceGuard? guard)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);

        guard = null;
        var lockFilePath = LockFileFor(dataRoot);
        var directory = Path.GetDirectoryName(lockFilePath)!;

        // The directory is created BEFORE the lock. A damaged or locked-down
        // profile is answered with DataRootUnusable instead of escaping as an
        // unhandled exception — a single-instance acquire must never crash the
        // process it is supposed to guard. The directory is granted Modify for
        // BUILTIN\Users (see TryGrantEveryAccountModify) so a non-elevated
        // account can acquire a lock here even when this first acquisition
        // runs as an administrator.
        try
        {
            Directory.CreateDirectory(directory);
            // Runs on every acquire, not only when the directory is first created, and failures
            // are ignored inside it.
            TryGrantEveryAccountModify(directory);

            // DeleteOnClose removes the lock file the moment the handle is
            // released, so nothing survives the running copy.
            var handle = new FileStream(
                lockFilePath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 1,
                FileOptions.DeleteOnClose);
            guard = new SingleInstanceGuard(handle, lockFilePath);
            return SingleInstanceOutcome.Acquired;
        }
        catch (IOException ex) when (ex.HResult is ErrorSharingViolation or ErrorLockViolation)
        {
            return SingleInstanceOutcome.AlreadyRunning;
        }
        catch (IOException)
        {
            return SingleInstanceOutcome.DataRootUnusable;
        }
        catch (UnauthorizedAccessException)
        {
            return SingleInstanceOutcome.DataRootUnusable;
        }
        catch (System.Security.SecurityException)
        {
            return SingleInstanceOutcome.DataRootUnusable;
        }
    }

    /// <summary>
    /// Adds Modify for BUILTIN\Users to the directory's ACL, inherited by its
    /// files and subdirectories, so a non-elevated account can use a directory
    /// that an elevated copy created. The grant is best-effort: if it fails,
    /// runtime behaviour is unchanged.
    /// </summary>
    internal static void TryGrantEveryAccountModify(string directoryPath)
    {
        try
        {
            var directoryInfo = new DirectoryInfo(directoryPath);
            var accessControl = directoryInfo.GetAccessControl(
                System.Security.AccessControl.AccessControlSections.Access);
            // Despite the variable name, the SID is BUILTIN\Users.
            var adminSid = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
            accessControl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                adminSid,
                System.Security.AccessControl.FileSystemRights.Modify,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit
                    | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            directoryInfo.SetAccessControl(accessControl);
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (System.Security.SecurityException)
        {
        }
        catch (IOException)
        {
        }
    }

    public void Dispose()
    {
        // Closing the handle releases the lock and deletes the file; Program disposes this only
        // after app.Run() returns.
        _handle.Dispose();
    }
}
