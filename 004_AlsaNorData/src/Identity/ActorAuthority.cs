namespace AlsaNor.Data.Identity;

using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

using AlsaNor.Core.Security;

/// <summary>
/// The role gate behind catalogue writes: it reads the acting user's role
/// through the caller's connection and checks it against the permission
/// matrix.
/// </summary>
internal static class ActorAuthority
{
    /// <summary>
    /// Refuses an actor who is missing, deleted, inactive, or whose role is
    /// not granted <paramref name="permission"/>.
    /// </summary>
    internal static async Task RequireAsync(
        SqliteConnection connection,
        Guid actingAppUserId,
        PosPermission permission,
        CancellationToken ct)
    {
        var command = WriteGate.CreateCommand(connection);
        await using var commandScope = command.ConfigureAwait(false);
        command.CommandText = """
            SELECT role FROM app_users
             WHERE id = @actor AND is_deleted = 0 AND is_active = 1;
            """;
        // The id is bound in big-endian byte form, so it has to match however app_users.id is
        // stored; a different encoding would find no row and refuse every actor.
        command.Parameters.Add(
            new SqliteParameter("@actor", AlsaNor.Core.Ids.GuidBigEndian.ToBytes(actingAppUserId)));

        // A deleted, inactive or unknown actor returns no row, so the null role takes the same
        // refusal path as a role lacking the permission.
        var roleName = await command.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
        // An unrecognized stored role throws from ParseRole instead of being refused here, so such
        // data surfaces as an invalid-state error rather than an access error.
        if (roleName is null || !PosPermissionMatrix.IsGrantedTo(ParseRole(roleName), permission))
            throw new UnauthorizedAccessException(
                $"{actingAppUserId} may not {permission}; it is "
                + $"{PosPermissionMatrix.MinimumRoleFor(permission)}'s and above.");
    }

    /// <summary>
    /// Maps the three role names stored in <c>app_users.role</c>; any other
    /// value throws.
    /// </summary>
    internal static PosRole ParseRole(string role) => role switch
    {
        "Owner"      => PosRole.Owner,
        "Pharmacist" => PosRole.Pharmacist,
        "Cashier"    => PosRole.Cashier,
        _ => throw new InvalidOperationException(
            $"app_users.role held '{role}', for which its own CHECK admits only three values."),
    };
}
