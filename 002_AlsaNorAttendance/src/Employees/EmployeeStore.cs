using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Ids;
using AlsaNor.Data;

namespace AlsaNor.Attendance.Employees;

/// <summary>
/// Staff logins for the attendance clock. Every read and write goes through the SQLite write gate,
/// so lookups are serialized with writes on the same connection. PIN checks consult the attempt
/// limiter before touching the database.
/// </summary>
public sealed class EmployeeStore
{
	private const string CreateTableSql = """
		CREATE TABLE IF NOT EXISTS employees (
		    id             BLOB(16) PRIMARY KEY,
		    full_name      TEXT    NOT NULL,
		    pin_hash       TEXT    NOT NULL,
		    pin_salt       BLOB    NOT NULL,
		    is_active      INTEGER NOT NULL DEFAULT 1,
		    created_at_utc INTEGER NOT NULL,
		    -- THE LINK TO THE EMPLOYEE OF RECORD. See Employee.HrEmployeeId for why it is nullable,
		    -- why it is not a foreign key, and why a name match was refused instead.
		    hr_employee_id BLOB    NULL
		);
		""";

	// The existing site server has this table from an earlier build. CREATE TABLE IF NOT EXISTS
	// does not touch an existing table, so this adds the column there; on a fresh database the
	// statement above already created it and this fails, which is the expected outcome.
	private const string AddHrEmployeeIdSql =
		"ALTER TABLE employees ADD COLUMN hr_employee_id BLOB NULL;";

	// UNIQUE so no two POS logins share one HR identity. Partial - it indexes only the rows that
	// carry a link - so the index exists from the start and a database created before
	// HrEmployeeId never has a UNIQUE to add afterwards.
	private const string HrEmployeeIndexSql =
		"CREATE UNIQUE INDEX IF NOT EXISTS ux_employees_hr_employee " +
		"ON employees(hr_employee_id) WHERE hr_employee_id IS NOT NULL;";

	private readonly ISqliteWriteGate _writeGate;
	private readonly EmployeePinAttemptLimiter _limiter;
	private readonly ILogger<EmployeeStore> _logger;

	public EmployeeStore(
		ISqliteWriteGate writeGate,
		EmployeePinAttemptLimiter limiter,
		ILogger<EmployeeStore> logger)
	{
		ArgumentNullException.ThrowIfNull(writeGate);
		ArgumentNullException.ThrowIfNull(limiter);
		ArgumentNullException.ThrowIfNull(logger);

		_writeGate = writeGate;
		_limiter = limiter;
		_logger = logger;
	}

	/// <summary>
	/// Run order matters: create the table, then add the column for older databases, then build the
	/// index. The partial index names hr_employee_id, so creating it before the ALTER would fail on
	/// a table that predates the column.
	/// </summary>
	public void EnsureSchema()
	{
		_writeGate.Execute(connection =>
		{
			using var command = WriteGate.CreateCommand(connection);
			command.CommandText = CreateTableSql;
			command.ExecuteNonQuery();

			TryAddHrEmployeeId(connection);

			command.CommandText = HrEmployeeIndexSql;
			command.ExecuteNonQuery();
			return true;
		});
	}

	/// <summary>
	/// Async twin of EnsureSchema with the same three steps in the same order. Only the ALTER runs
	/// synchronously, because its error has to be caught and ignored when the column already
	/// exists.
	/// </summary>
	public Task EnsureSchemaAsync(CancellationToken cancellationToken = default)
	{
		return _writeGate.ExecuteAsync(async (connection, ct) =>
		{
			await using (var command = WriteGate.CreateCommand(connection))
			{
				command.CommandText = CreateTableSql;
				await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
			}

			TryAddHrEmployeeId(connection);

			await using (var command = WriteGate.CreateCommand(connection))
			{
				command.CommandText = HrEmployeeIndexSql;
				await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
			}

			return true;
		}, cancellationToken);
	}

	/// <summary>
	/// The PIN is hashed with a fresh salt before the gate is entered, so the slow hashing work
	/// never holds the write gate. The new login starts active and unlinked to any HR record.
	/// </summary>
	public Guid Create(string fullName, string pin, long nowUnixMs)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(fullName);
		ArgumentException.ThrowIfNullOrWhiteSpace(pin);

		var id = Ids.NewId();
		var (hash, salt) = PinHasher.Hash(pin);

		_writeGate.Execute(connection =>
		{
			using var command = WriteGate.CreateCommand(connection);
			ConfigureInsert(command, id, fullName, hash, salt, nowUnixMs);
			command.ExecuteNonQuery();
			return true;
		});

		return id;
	}

	public async Task<Guid> CreateAsync(
		string fullName,
		string pin,
		long nowUnixMs,
		CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(fullName);
		ArgumentException.ThrowIfNullOrWhiteSpace(pin);

		var id = Ids.NewId();
		var (hash, salt) = PinHasher.Hash(pin);

		await _writeGate.ExecuteAsync(async (connection, ct) =>
		{
			await using var command = WriteGate.CreateCommand(connection);
			ConfigureInsert(command, id, fullName, hash, salt, nowUnixMs);
			await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
			return true;
		}, cancellationToken).ConfigureAwait(false);

		return id;
	}

	/// <summary>
	/// True as soon as a single row exists, whether or not it is active. It does not mean there is
	/// someone who can clock in.
	/// </summary>
	public bool HasAny()
	{
		return _writeGate.Execute(connection =>
		{
			using var command = WriteGate.CreateCommand(connection);
			command.CommandText = "SELECT 1 FROM employees LIMIT 1;";
			return command.ExecuteScalar() is not null;
		});
	}

	public Task<bool> HasAnyAsync(CancellationToken cancellationToken = default)
	{
		return _writeGate.ExecuteAsync(async (connection, ct) =>
		{
			await using var command = WriteGate.CreateCommand(connection);
			command.CommandText = "SELECT 1 FROM employees LIMIT 1;";
			var scalar = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
			return scalar is not null;
		}, cancellationToken);
	}

	/// <summary>Active employees, by name. The POS picker, which must never show a deactivated employee - they could not clock in, and offering someone you cannot use is just confusing.</summary>
	public IReadOnlyList<Employee> ListActive()
	{
		return _writeGate.Execute(connection =>
		{
			using var command = WriteGate.CreateCommand(connection);
			command.CommandText = """
				SELECT id, full_name, is_active, created_at_utc, hr_employee_id
				FROM employees
				WHERE is_active = 1
				ORDER BY full_name;
				""";

			using var reader = command.ExecuteReader();
			var results = new List<Employee>();
			while (reader.Read())
			{
				results.Add(ReadEmployee(reader));
			}

			return (IReadOnlyList<Employee>)results;
		});
	}

	public async Task<IReadOnlyList<Employee>> ListActiveAsync(CancellationToken cancellationToken = default)
	{
		return await _writeGate.ExecuteAsync(async (connection, ct) =>
		{
			await using var command = WriteGate.CreateCommand(connection);
			command.CommandText = """
				SELECT id, full_name, is_active, created_at_utc, hr_employee_id
				FROM employees
				WHERE is_active = 1
				ORDER BY full_name;
				""";

			await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
			var results = new List<Employee>();
			while (await reader.ReadAsync(ct).ConfigureAwait(false))
			{
				results.Add(ReadEmployee(reader));
			}

			return (IReadOnlyList<Employee>)results;
		}, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Covers every login, active or not. Active ones come first because is_active DESC puts 1
	/// before 0, and each group is sorted by name.
	/// </summary>
	public async Task<IReadOnlyList<Employee>> ListAllAsync(CancellationToken cancellationToken = default)
	{
		return await _writeGate.ExecuteAsync(async (connection, ct) =>
		{
			await using var command = WriteGate.CreateCommand(connection);
			command.CommandText = """
				SELECT id, full_name, is_active, created_at_utc, hr_employee_id
				FROM employees
				ORDER BY is_active DESC, full_name;
				""";

			await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
			var results = new List<Employee>();
			while (await reader.ReadAsync(ct).ConfigureAwait(false))
			{
				results.Add(ReadEmployee(reader));
			}

			return (IReadOnlyList<Employee>)results;
		}, cancellationToken).ConfigureAwait(false);
	}

	public Employee? GetById(Guid id)
	{
		return _writeGate.Execute(connection =>
		{
			using var command = WriteGate.CreateCommand(connection);
			command.CommandText = "SELECT id, full_name, is_active, created_at_utc, hr_employee_id FROM employees WHERE id = @id;";
			// Ids are stored as 16 bytes through GuidBigEndian. Every lookup has to encode the id
			// the same way, or it will match no row.
			command.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) });

			using var reader = command.ExecuteReader();
			return reader.Read() ? ReadEmployee(reader) : null;
		});
	}

	public async Task<Employee?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
	{
		return await _writeGate.ExecuteAsync(async (connection, ct) =>
		{
			await using var command = WriteGate.CreateCommand(connection);
			command.CommandText = "SELECT id, full_name, is_active, created_at_utc, hr_employee_id FROM employees WHERE id = @id;";
			command.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) });

			await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
			return await reader.ReadAsync(ct).ConfigureAwait(false) ? ReadEmployee(reader) : null;
		}, cancellationToken).ConfigureAwait(false);
	}

	/// <remarks>
	/// <para>
	/// Deactivation, not deletion, and only ever deactivation: a deleted employee could not have
	/// clocked in, and clock events are the one table that must not lose a row.
	/// </para>
	/// <para>
	/// The filter <c>is_active &lt;&gt; @value</c> means the statement only matches a row whose state
	/// actually changes. Returns <c>true</c> when exactly one row changed; an employee already in the
	/// requested state, like an id that does not exist, gives <c>false</c>.
	/// </para>
	/// </remarks>
	public Task<bool> SetActiveAsync(Guid id, bool isActive, CancellationToken cancellationToken = default)
	{
		return _writeGate.ExecuteAsync(async (connection, ct) =>
		{
			await using var command = WriteGate.CreateCommand(connection);
			command.CommandText = "UPDATE employees SET is_active = @value WHERE id = @id AND is_active <> @value;";
			command.Parameters.Add(new SqliteParameter("@value", SqliteType.Integer) { Value = isActive ? 1 : 0 });
			command.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) });

			var affectedRows = await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

			// Zero rows is a normal result, either because the id is unknown or because the row is
			// already in the requested state. It is reported as false, not thrown.
			return affectedRows == 1;
		}, cancellationToken);
	}

	/// <exception cref="ArgumentNullException">
	/// <paramref name="pin"/> was null. An empty string is a normal, rejected keypad entry; null is
	/// always a caller bug.
	/// </exception>
	public EmployeeVerificationOutcome VerifyPin(Guid employeeId, string pin, long nowUnixMs)
	{
		ArgumentNullException.ThrowIfNull(pin);

		// The limiter is checked first and separately: a locked employee must be refused
		// regardless of what the PIN is, and checking it is cheap where hashing is not.
		if (_limiter.IsLocked(employeeId, nowUnixMs))
		{
			return LogFailure(employeeId, EmployeeVerificationOutcome.Locked);
		}

		// A locked employee never gets this far. The row is read through the gate, but the hash
		// comparison happens after the gate is released.
		var secrets = _writeGate.Execute(connection => ReadSecrets(connection, employeeId));
		return EvaluatePin(employeeId, pin, nowUnixMs, secrets);
	}

	public async Task<EmployeeVerificationOutcome> VerifyPinAsync(
		Guid employeeId,
		string pin,
		long nowUnixMs,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(pin);

		if (_limiter.IsLocked(employeeId, nowUnixMs))
		{
			return LogFailure(employeeId, EmployeeVerificationOutcome.Locked);
		}

		// ReadSecrets is synchronous, so it is wrapped in Task.FromResult to fit the async gate.
		// The token given to the delegate is not used.
		var secrets = await _writeGate.ExecuteAsync((connection, _) =>
			Task.FromResult(ReadSecrets(connection, employeeId)), cancellationToken).ConfigureAwait(false);

		return EvaluatePin(employeeId, pin, nowUnixMs, secrets);
	}

	/// <summary>
	/// The checks run in this order: missing row, then inactive, then hash. Neither a missing nor
	/// an inactive employee counts as a failed attempt, so the limiter only tracks wrong PINs for
	/// real, active logins.
	/// </summary>
	private EmployeeVerificationOutcome EvaluatePin(
		Guid employeeId, string pin, long nowUnixMs, Secrets? secrets)
	{
		if (secrets is not { } row)
		{
			return LogFailure(employeeId, EmployeeVerificationOutcome.NotFound);
		}

		if (!row.IsActive)
		{
			return LogFailure(employeeId, EmployeeVerificationOutcome.Inactive);
		}

		if (PinHasher.Verify(pin, row.PinHash, row.PinSalt))
		{
			_limiter.RecordSuccess(employeeId);
			return EmployeeVerificationOutcome.Valid;
		}

		// The limiter is asked again right after the failure is recorded. That way the attempt
		// that crosses the threshold is reported as Locked, not WrongPin, and the keypad can say
		// so immediately.
		_limiter.RecordFailure(employeeId, nowUnixMs);
		return LogFailure(employeeId, _limiter.IsLocked(employeeId, nowUnixMs)
			? EmployeeVerificationOutcome.Locked
			: EmployeeVerificationOutcome.WrongPin);
	}

	private EmployeeVerificationOutcome LogFailure(Guid employeeId, EmployeeVerificationOutcome outcome)
	{
		// The PIN itself is never logged - only the employee id and the outcome.
		_logger.LogWarning(
			"Rejected attendance PIN attempt for employee {EmployeeId}: {Outcome}.",
			employeeId,
			outcome);
		return outcome;
	}

	private static Secrets? ReadSecrets(
		Microsoft.Data.Sqlite.SqliteConnection connection, Guid employeeId)
	{
		using var command = WriteGate.CreateCommand(connection);
		command.CommandText = "SELECT pin_hash, pin_salt, is_active FROM employees WHERE id = @id;";
		command.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(employeeId) });

		using var reader = command.ExecuteReader();
		if (!reader.Read())
		{
			return null;
		}

		// The salt is read by column name and the other values by position. All of them depend on
		// the column order in the SELECT above.
		return new Secrets(
			reader.GetString(0),
			(byte[])reader["pin_salt"],
			reader.GetInt64(2) != 0);
	}

	/// <summary>
	/// Creates an employee already tied to an HR one.
	/// </summary>
	/// <remarks>
	/// One insert, not two writes: creating an unlinked login and linking it afterwards would
	/// leave a window in which the login exists attached to nobody, and the only cleanup for a
	/// failed second step is a third step.
	/// </remarks>
	public async Task<Guid> CreateLinkedAsync(
		string fullName,
		string pin,
		Guid hrEmployeeId,
		long nowUnixMs,
		CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(fullName);
		ArgumentException.ThrowIfNullOrWhiteSpace(pin);

		var id = Ids.NewId();
		var (hash, salt) = PinHasher.Hash(pin);

		// No pre-check and no separate "find by link" query: the UNIQUE index is the check, so a
		// link that is already taken fails the insert itself and there is no window between a
		// check and the write.
		await _writeGate.ExecuteAsync(async (connection, ct) =>
		{
			await using var command = WriteGate.CreateCommand(connection);
			command.CommandText = """
				INSERT INTO employees
				    (id, full_name, pin_hash, pin_salt, is_active, created_at_utc, hr_employee_id)
				VALUES
				    (@id, @fullName, @pinHash, @pinSalt, 1, @createdAt, @hrEmployeeId);
				""";
			command.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) });
			command.Parameters.Add(new SqliteParameter("@fullName", fullName));
			command.Parameters.Add(new SqliteParameter("@pinHash", hash));
			command.Parameters.Add(new SqliteParameter("@pinSalt", SqliteType.Blob) { Value = salt });
			command.Parameters.Add(new SqliteParameter("@createdAt", nowUnixMs));
			// If this HR id is already linked to another login, the unique index makes the insert
			// throw a SqliteException. No row is written in that case.
			command.Parameters.Add(new SqliteParameter("@hrEmployeeId", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(hrEmployeeId) });
			await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
			return true;
		}, cancellationToken).ConfigureAwait(false);

		return id;
	}

	/// <summary>Resets an employee's PIN. Returns <c>false</c> if no such employee exists.</summary>
	public async Task<bool> SetPinAsync(Guid employeeId, string pin, CancellationToken cancellationToken = default)
	{
		// Unlike Create, fullName is not needed here; only the PIN is validated. The hash and salt
		// are replaced together, because a new salt with an old hash would never verify.
		ArgumentException.ThrowIfNullOrWhiteSpace(pin);

		var (hash, salt) = PinHasher.Hash(pin);

		var affectedRows = await _writeGate.ExecuteAsync(async (connection, ct) =>
		{
			await using var command = WriteGate.CreateCommand(connection);
			// Resetting a PIN does not touch the attempt limiter. Any lockout already in place on
			// this employee stays in force until it runs out or a correct PIN is entered.
			command.CommandText = "UPDATE employees SET pin_hash = @pinHash, pin_salt = @pinSalt WHERE id = @id;";
			command.Parameters.Add(new SqliteParameter("@pinHash", hash));
			command.Parameters.Add(new SqliteParameter("@pinSalt", SqliteType.Blob) { Value = salt });
			command.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(employeeId) });

			return await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
		}, cancellationToken).ConfigureAwait(false);

		// False means the id matched no row; nothing else is reported.
		return affectedRows > 0;
	}

	private static void ConfigureInsert(
		SqliteCommand command,
		Guid id,
		string fullName,
		string pinHash,
		byte[] pinSalt,
		long nowUnixMs)
	{
		// hr_employee_id is left out of the column list, so it defaults to NULL, which is an
		// unlinked login.
		command.CommandText = """
			INSERT INTO employees (id, full_name, pin_hash, pin_salt, is_active, created_at_utc)
			VALUES (@id, @fullName, @pinHash, @pinSalt, 1, @createdAt);
			""";
		command.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) });
		command.Parameters.Add(new SqliteParameter("@fullName", fullName));
		command.Parameters.Add(new SqliteParameter("@pinHash", pinHash));
		command.Parameters.Add(new SqliteParameter("@pinSalt", SqliteType.Blob) { Value = pinSalt });
		command.Parameters.Add(new SqliteParameter("@createdAt", nowUnixMs));
	}

	/// <summary>
	/// Expects the column order id, full_name, is_active, created_at_utc, hr_employee_id, which is
	/// the order every SELECT in this class uses.
	/// </summary>
	private static Employee ReadEmployee(SqliteDataReader reader)
	{
		var id = GuidBigEndian.FromBytes((byte[])reader["id"]);
		var fullName = reader.GetString(1);
		var isActive = reader.GetInt64(2) != 0;
		var createdAt = reader.GetInt64(3);
		// Nullable: NULL is a login nobody has settled yet, not a login with a malformed link.
		Guid? hrEmployeeId = reader.IsDBNull(4)
			? null
			: GuidBigEndian.FromBytes((byte[])reader[4]);

		return new Employee(id, fullName, isActive, createdAt, hrEmployeeId);
	}

	/// <summary>
	/// Holds what VerifyPin needs from a row and nothing more. It is kept separate from Employee so
	/// the hash and salt never leave this class.
	/// </summary>
	private readonly record struct Secrets(string PinHash, byte[] PinSalt, bool IsActive);

	// An existing pre-HrEmployeeId site server has this table but not this column, and
	// CREATE TABLE IF NOT EXISTS does not touch a table that already exists. The column is
	// nullable, so the server restarts and serves every existing employee exactly as before;
	// they are simply unlinked until they are linked to an HR employee.
	private static void TryAddHrEmployeeId(SqliteConnection connection)
	{
		try
		{
			using var command = WriteGate.CreateCommand(connection);
			command.CommandText = AddHrEmployeeIdSql;
			command.ExecuteNonQuery();
		}
		catch (SqliteException ex) when (ex.Message.Contains("duplicate column name", StringComparison.OrdinalIgnoreCase))
		{
			// The column already exists, which is the expected outcome whenever the table was
			// created with it, and the reason the ALTER is safe to run on every start.
		}
	}

	/// <summary>
	/// Records (or, with <c>null</c>, clears) the HR employee a POS login represents.
	/// </summary>
	/// <remarks>
	/// Clearing is allowed and is not redundant: an operator who bound a login to the wrong person
	/// needs a way back that is not deleting the login - that would strand every clock event
	/// recorded against it.
	/// </remarks>
	public async Task LinkToHrEmployeeAsync(
		Guid kioskEmployeeId,
		Guid? hrEmployeeId,
		CancellationToken cancellationToken = default)
	{
		// An unknown kiosk id updates no rows and the call returns without error. Linking to an HR
		// id already held by another login breaks the unique index and throws.
		await _writeGate.ExecuteAsync(async (connection, ct) =>
		{
			await using var command = WriteGate.CreateCommand(connection);
			command.CommandText = "UPDATE employees SET hr_employee_id = @hr WHERE id = @id;";
			command.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(kioskEmployeeId) });
			command.Parameters.Add(new SqliteParameter("@hr", SqliteType.Blob)
			{
				Value = hrEmployeeId is { } hr ? GuidBigEndian.ToBytes(hr) : DBNull.Value,
			});
			await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
			return true;
		}, cancellationToken).ConfigureAwait(false);
	}
}
