using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace Brimelor.Data
{
    /// Runs migrations against an open connection. Each migration script runs inside its own
    /// transaction, together with the user_version update that records it, while an authorizer
    /// denies anything in the script that could end that transaction or reach outside the database.
    internal static class Migrator
    {
        // SQLite authorizer action codes (sqlite3.h). A migration script may not use PRAGMA, transaction
        // control, ATTACH, DETACH or SAVEPOINT.
        private const int SqliteOk = 0;
        /// <summary>
        /// Returning this from the authorizer makes SQLite reject the whole statement with an
        /// authorization error while it is prepared, so the script fails loudly instead of running
        /// with parts silently skipped.
        /// </summary>
        private const int SqliteDeny = 1;
        private const int SqlitePragma = 19;
        /// <summary>
        /// This code covers BEGIN, COMMIT and ROLLBACK written inside a script. Any of them would
        /// end or nest the transaction that Apply opened.
        /// </summary>
        private const int SqliteTransaction = 22;
        private const int SqliteAttach = 24;
        private const int SqliteDetach = 25;
        /// <summary>
        /// ATTACH and DETACH would let a script create or change objects in a database file other
        /// than the one being migrated.
        /// </summary>
        private const int SqliteSavepoint = 32;

        /// Applies every migration the version pragma has not yet recorded, strictly in order.
        internal static void Run(SqliteConnection connection, IReadOnlyList<Migration> migrations)
        {
            // Null arguments fail here, before anything touches the database.
            ArgumentNullException.ThrowIfNull(connection);
            ArgumentNullException.ThrowIfNull(migrations);
            // The whole list is checked before the stored version is read, so a malformed list
            // fails without opening any transaction, even on a database that is already current.
            Validate(migrations);

            // A freshly created database reports 0, so every migration runs. A value of 3 means
            // versions 1 to 3 are already in place.
            long current = ReadUserVersion(connection);

            // SQLite stores user_version as a signed 32-bit header field, so anything that writes
            // it outside this class could leave a negative number that no index can represent.
            if (current < 0)
            {
                throw new InvalidDataException("The database schema version is not valid.");
            }

            // A stored version above the list length means a later build has already migrated this
            // file. Running older code against that schema is refused rather than guessed at.
            if (current > migrations.Count)
            {
                throw new DatabaseTooNewException();
            }

            // The cast to int cannot overflow, because current has been checked to lie between 0
            // and migrations.Count. For example, with a stored version of 3 and eight migrations,
            // indexes 3 to 7 run, which are versions 4 to 8.
            for (int index = (int)current; index < migrations.Count; index++)
            {
                // Each migration commits on its own. If version 6 fails, versions 4 and 5 stay
                // applied, user_version reads 5, and the next call resumes at version 6.
                Apply(connection, migrations[index]);
            }
        }

        /// <summary>
        /// Checks each entry for null, for its place in the sequence and for a non-blank script. An
        /// empty list passes, and Run then accepts only a database whose stored version is 0.
        /// </summary>
        private static void Validate(IReadOnlyList<Migration> migrations)
        {
            for (int index = 0; index < migrations.Count; index++)
            {
                // The position is reported rather than a version, because a null entry has no
                // version to report.
                Migration migration = migrations[index] ?? throw new ArgumentException($"Migration at position {index} is null.", nameof(migrations));

                // Versions are the array index plus one. Number skipping and reordering are bugs, and a bug
                // here would brick every database already past the gap.
                if (migration.Version != index + 1)
                {
                    // Example: if the list holds versions 1, 2, 4, the entry at position 2 has
                    // version 4 but should have 3, so the whole list is rejected.
                    throw new ArgumentException($"Migration at position {index} has version {migration.Version}; versions must be 1..N in order.", nameof(migrations));
                }

                // A blank script would still advance user_version and mark a version as applied
                // without changing the schema.
                if (string.IsNullOrWhiteSpace(migration.Sql))
                {
                    throw new ArgumentException($"Migration {migration.Version} has no SQL.", nameof(migrations));
                }
            }
        }

        /// <summary>
        /// Applies one migration atomically. The script and the matching user_version write either
        /// commit together or roll back together, and every failure leaves no transaction open on
        /// the connection.
        /// </summary>
        private static void Apply(SqliteConnection connection, Migration migration)
        {
            // The version is copied up front so that both catch blocks can report it.
            int version = migration.Version;

            try
            {
                // IMMEDIATE takes the database write lock at the start. Another writer therefore
                // makes this migration fail at once, before any of its statements run, rather than
                // partway through the script.
                Execute(connection, "BEGIN IMMEDIATE;");

                try
                {
                    // The authorizer is consulted as each statement in the script is prepared, so
                    // a denied statement fails before it executes.
                    SetAuthorizer(connection, DenyTransactionControl);
                    // Microsoft.Data.Sqlite runs every statement in the command text in turn, so a
                    // multi-statement script such as version 3 runs as one call. A failure stops
                    // at the failing statement.
                    Execute(connection, migration.Sql);
                }
                finally
                {
                    SetAuthorizer(connection, null);
                }

                // If the script ended the transaction, the COMMIT below would not cover it.
                if (!InTransaction(connection))
                {
                    // No SQLite error is available here, so the inner exception is null. The
                    // handlers below then find no transaction to roll back.
                    throw new MigrationFailedException(version, null);
                }

                Execute(connection, string.Create(CultureInfo.InvariantCulture, $"PRAGMA user_version = {version};"));
                // Only after this COMMIT does the new version become durable. If the process dies
                // earlier, SQLite discards both the schema changes and the version bump.
                Execute(connection, "COMMIT;");
            }
            catch (SqliteException exception)
            {
                // SQLite may already have ended the transaction after some errors, so the rollback
                // is made conditional rather than unconditional.
                RollBackIfOpen(connection);
                // Wrapping the error attaches the migration's version, which the SQLite error
                // alone does not carry.
                throw new MigrationFailedException(version, exception);
            }
            catch
            {
                // Covers every non-SQLite failure, including the exception thrown above when the
                // transaction was lost. The bare throw keeps the original exception and its stack
                // trace.
                RollBackIfOpen(connection);
                throw;
            }
        }

        /// <summary>
        /// Runs only from the catch blocks in Apply, after the authorizer has been cleared, so its
        /// ROLLBACK is not denied.
        /// </summary>
        private static void RollBackIfOpen(SqliteConnection connection)
        {
            // ROLLBACK with no transaction active is a SQLite error, and this runs while the real exception
            // propagates, so an exception from it would surface instead.
            if (!InTransaction(connection))
            {
                // There is nothing to undo. The transaction was either never begun or has already
                // ended.
                return;
            }

            // A rollback that fails is swallowed so that it cannot replace the exception already
            // on its way out of Apply.
            try
            {
                // Undoes every statement the script had run so far, so the schema stays at the
                // previous version.
                Execute(connection, "ROLLBACK;");
            }
            catch (SqliteException)
            {
                // The original failure propagates; there is nothing more to do with a rollback that could
                // not run.
            }
        }

        /// <summary>
        /// One static delegate instance is reused for every migration and stays reachable for as
        /// long as the authorizer is registered with native SQLite.
        /// </summary>
        private static readonly delegate_authorizer DenyTransactionControl = Authorize;

        /// <summary>
        /// Decides on the action code alone. The statement arguments, the database name and the
        /// trigger name are all ignored. Any statement a script needs, including CREATE TABLE,
        /// CREATE INDEX and CREATE TRIGGER, returns SqliteOk.
        /// </summary>
        private static int Authorize(object? userData, int actionCode, utf8z param0, utf8z param1, utf8z databaseName, utf8z trigger)
        {
            // Compared by value rather than by enum member. Anything not listed is allowed.
            return actionCode switch
            {
                SqlitePragma or SqliteAttach or SqliteDetach => SqliteDeny,
                SqliteTransaction or SqliteSavepoint => SqliteDeny,
                _ => SqliteOk,
            };
        }

        /// <summary>
        /// Passing null removes any installed authorizer. No user data is registered, which is why
        /// Authorize receives null for it.
        /// </summary>
        private static void SetAuthorizer(SqliteConnection connection, delegate_authorizer? authorizer)
        {
            // A non-zero result from the native call is turned into a SqliteException carrying the
            // connection's error message. That exception reaches Apply's SQLite catch block just
            // as a script error would.
            SqliteException.ThrowExceptionForRC(raw.sqlite3_set_authorizer(connection.Handle, authorizer, null), connection.Handle);
        }

        /// <summary>
        /// Reports whether an explicit transaction is currently open. Apply uses it both to detect
        /// a script that ended its transaction and to decide whether a rollback is needed.
        /// </summary>
        private static bool InTransaction(SqliteConnection connection)
        {
            // sqlite3_get_autocommit returns 0 while a transaction is open and non-zero in
            // autocommit mode, so 0 means open.
            return raw.sqlite3_get_autocommit(connection.Handle) == 0;
        }

        /// <summary>
        /// Returns the number of migrations already recorded in the database header. Run compares
        /// it with the list before applying anything.
        /// </summary>
        private static long ReadUserVersion(SqliteConnection connection)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA user_version;";
            return (long)command.ExecuteScalar()!;
        }

        /// <summary>
        /// Runs SQL that returns no rows through a short-lived command on the shared connection. It
        /// takes part in whatever transaction is currently open on that connection.
        /// </summary>
        private static void Execute(SqliteConnection connection, string sql)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            // Errors surface here as SqliteException. That includes authorization denials, CHECK
            // violations and RAISE(ABORT) from triggers, all of which Apply catches and wraps.
            command.ExecuteNonQuery();
        }

        // The schema is one DDL script per migration, applied in order. Every migration is immutable once
        // released, and a schema change means a new migration.
        //
        // Every column holding a price, amount, discount, cost, profit or any other money is an INTEGER:
        // store money is whole currency only. The non-negative ones are CHECK-enforced; cash_counts.difference
        // cannot be, because a surplus and a shortage are both legal outcomes of a count.
        internal static IReadOnlyList<Migration> All { get; } = new Migration[]
        {
            new(1, """
                CREATE TABLE inventory_items (
                    id          INTEGER PRIMARY KEY,
                    quantity    INTEGER NOT NULL CHECK (quantity >= 0),
                    total_cost  INTEGER NOT NULL CHECK (total_cost >= 0),
                    CHECK (quantity > 0 OR total_cost = 0)
                ) STRICT;
                """),

            new(2, """
                CREATE TABLE invoices (
                    id                 INTEGER PRIMARY KEY,
                    number             INTEGER NOT NULL UNIQUE,
                    created_at_utc_ms  INTEGER NOT NULL,
                    subtotal           INTEGER NOT NULL,
                    discount           INTEGER NOT NULL,
                    total_amount       INTEGER NOT NULL,
                    total_cost         INTEGER NOT NULL,
                    total_profit       INTEGER NOT NULL,
                    CHECK (number >= 1),
                    CHECK (created_at_utc_ms >= 0),
                    CHECK (subtotal >= 0),
                    CHECK (discount >= 0),
                    CHECK (discount <= subtotal),
                    CHECK (total_amount = subtotal - discount),
                    CHECK (total_cost >= 0),
                    CHECK (total_profit = total_amount - total_cost)
                ) STRICT;

                CREATE TABLE invoice_lines (
                    id           INTEGER PRIMARY KEY,
                    invoice_id   INTEGER NOT NULL REFERENCES invoices (id),
                    line_number  INTEGER NOT NULL,
                    item_id      INTEGER NOT NULL REFERENCES inventory_items (id),
                    quantity     INTEGER NOT NULL,
                    unit_price   INTEGER NOT NULL,
                    amount       INTEGER NOT NULL,
                    discount     INTEGER NOT NULL,
                    cost         INTEGER NOT NULL,
                    profit       INTEGER NOT NULL,
                    CHECK (line_number >= 1),
                    CHECK (quantity > 0),
                    CHECK (unit_price >= 0),
                    CHECK (amount = quantity * unit_price),
                    CHECK (discount >= 0),
                    CHECK (discount <= amount),
                    CHECK (cost >= 0),
                    CHECK (profit = amount - discount - cost),
                    UNIQUE (invoice_id, line_number),
                    UNIQUE (invoice_id, item_id)
                ) STRICT;

                CREATE TABLE invoice_voids (
                    id                 INTEGER PRIMARY KEY,
                    invoice_id         INTEGER NOT NULL UNIQUE REFERENCES invoices (id),
                    voided_at_utc_ms   INTEGER NOT NULL,
                    subtotal           INTEGER NOT NULL,
                    discount           INTEGER NOT NULL,
                    total_amount       INTEGER NOT NULL,
                    total_cost         INTEGER NOT NULL,
                    total_profit       INTEGER NOT NULL,
                    CHECK (voided_at_utc_ms >= 0),
                    CHECK (subtotal <= 0),
                    CHECK (discount <= 0),
                    CHECK (discount >= subtotal),
                    CHECK (total_amount = subtotal - discount),
                    CHECK (total_cost <= 0),
                    CHECK (total_profit = total_amount - total_cost)
                ) STRICT;

                CREATE INDEX invoices_by_created     ON invoices (created_at_utc_ms);
                CREATE INDEX invoice_lines_by_item   ON invoice_lines (item_id);
                CREATE INDEX invoice_voids_by_voided ON invoice_voids (voided_at_utc_ms);

                CREATE TRIGGER invoices_no_update      BEFORE UPDATE ON invoices      BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                CREATE TRIGGER invoices_no_delete      BEFORE DELETE ON invoices      BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                CREATE TRIGGER invoice_lines_no_update BEFORE UPDATE ON invoice_lines BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                CREATE TRIGGER invoice_lines_no_delete BEFORE DELETE ON invoice_lines BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                CREATE TRIGGER invoice_voids_no_update BEFORE UPDATE ON invoice_voids BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                CREATE TRIGGER invoice_voids_no_delete BEFORE DELETE ON invoice_voids BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                """),

            // Cashbox ledger: expenses, cash movements and counts. Records are never rewritten; a correction is
            // a reversal row with the opposite sign that must mirror the row it reverses. An expense category's
            // kind is frozen, an archived category takes no new expenses, and a count may not sit behind an
            // earlier one.
            new(3, """
                CREATE TABLE expense_categories (
                    id           INTEGER PRIMARY KEY,
                    name         TEXT    NOT NULL UNIQUE,
                    kind         INTEGER NOT NULL,
                    is_archived  INTEGER NOT NULL,
                    CHECK (length(name) BETWEEN 1 AND 60),
                    CHECK (name = trim(name)),
                    CHECK (kind IN (1, 2, 3)),
                    CHECK (is_archived IN (0, 1))
                ) STRICT;

                CREATE TABLE expenses (
                    id                   INTEGER PRIMARY KEY,
                    category_id          INTEGER NOT NULL REFERENCES expense_categories (id),
                    created_at_utc_ms    INTEGER NOT NULL,
                    amount               INTEGER NOT NULL,
                    source               INTEGER NOT NULL,
                    amount_fils          INTEGER,
                    piasters_per_dirham  INTEGER,
                    note                 TEXT,
                    reverses_id          INTEGER UNIQUE REFERENCES expenses (id),
                    CHECK (created_at_utc_ms >= 0),
                    CHECK (source IN (1, 2)),
                    CHECK ((reverses_id IS NULL AND amount > 0) OR (reverses_id IS NOT NULL AND amount < 0)),
                    CHECK ((amount_fils IS NULL) = (piasters_per_dirham IS NULL)),
                    CHECK (amount_fils IS NULL OR source = 2),
                    CHECK (piasters_per_dirham IS NULL OR piasters_per_dirham > 0),
                    CHECK (amount_fils IS NULL OR (amount_fils <> 0 AND (amount_fils > 0) = (amount > 0))),
                    CHECK (note IS NULL OR (length(note) BETWEEN 1 AND 200 AND note = trim(note)))
                ) STRICT;

                CREATE TABLE cash_movements (
                    id                 INTEGER PRIMARY KEY,
                    created_at_utc_ms  INTEGER NOT NULL,
                    kind               INTEGER NOT NULL,
                    amount             INTEGER NOT NULL,
                    note               TEXT,
                    reverses_id        INTEGER UNIQUE REFERENCES cash_movements (id),
                    CHECK (created_at_utc_ms >= 0),
                    CHECK (kind IN (1, 2)),
                    CHECK (   (kind = 1 AND reverses_id IS NULL     AND amount > 0)
                           OR (kind = 1 AND reverses_id IS NOT NULL AND amount < 0)
                           OR (kind = 2 AND reverses_id IS NULL     AND amount < 0)
                           OR (kind = 2 AND reverses_id IS NOT NULL AND amount > 0)),
                    CHECK (note IS NULL OR (length(note) BETWEEN 1 AND 200 AND note = trim(note)))
                ) STRICT;

                CREATE TABLE cash_counts (
                    id                 INTEGER PRIMARY KEY,
                    counted_at_utc_ms  INTEGER NOT NULL,
                    expected           INTEGER NOT NULL,
                    counted            INTEGER NOT NULL,
                    difference         INTEGER NOT NULL,
                    last_invoice_id    INTEGER NOT NULL,
                    last_void_id       INTEGER NOT NULL,
                    last_expense_id    INTEGER NOT NULL,
                    last_movement_id   INTEGER NOT NULL,
                    note               TEXT,
                    CHECK (counted_at_utc_ms >= 0),
                    CHECK (counted >= 0),
                    CHECK (difference = counted - expected),
                    CHECK (last_invoice_id >= 0),
                    CHECK (last_void_id >= 0),
                    CHECK (last_expense_id >= 0),
                    CHECK (last_movement_id >= 0),
                    CHECK (note IS NULL OR (length(note) BETWEEN 1 AND 200 AND note = trim(note)))
                ) STRICT;

                CREATE INDEX expenses_by_created        ON expenses (created_at_utc_ms);
                CREATE INDEX expenses_by_category       ON expenses (category_id);
                CREATE INDEX cash_movements_by_created  ON cash_movements (created_at_utc_ms);
                CREATE INDEX cash_counts_by_counted     ON cash_counts (counted_at_utc_ms);

                CREATE TRIGGER expense_categories_no_delete BEFORE DELETE ON expense_categories BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                CREATE TRIGGER expense_categories_frozen    BEFORE UPDATE OF id, kind ON expense_categories BEGIN SELECT RAISE(ABORT, 'immutable'); END;
                CREATE TRIGGER expenses_no_update           BEFORE UPDATE ON expenses       BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                CREATE TRIGGER expenses_no_delete           BEFORE DELETE ON expenses       BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                CREATE TRIGGER cash_movements_no_update     BEFORE UPDATE ON cash_movements BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                CREATE TRIGGER cash_movements_no_delete     BEFORE DELETE ON cash_movements BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                CREATE TRIGGER cash_counts_no_update        BEFORE UPDATE ON cash_counts    BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                CREATE TRIGGER cash_counts_no_delete        BEFORE DELETE ON cash_counts    BEGIN SELECT RAISE(ABORT, 'append-only'); END;

                CREATE TRIGGER expenses_valid_reversal BEFORE INSERT ON expenses
                WHEN NEW.reverses_id IS NOT NULL
                BEGIN
                    SELECT RAISE(ABORT, 'invalid reversal')
                    WHERE NOT EXISTS (
                        SELECT 1 FROM expenses AS o
                        WHERE o.id = NEW.reverses_id
                          AND o.reverses_id IS NULL
                          AND o.category_id = NEW.category_id
                          AND o.source = NEW.source
                          AND o.amount = -NEW.amount
                          AND o.amount_fils IS -NEW.amount_fils
                          AND o.piasters_per_dirham IS NEW.piasters_per_dirham);
                END;

                CREATE TRIGGER expenses_active_category BEFORE INSERT ON expenses
                WHEN NEW.reverses_id IS NULL
                 AND (SELECT is_archived FROM expense_categories WHERE id = NEW.category_id) = 1
                BEGIN
                    SELECT RAISE(ABORT, 'archived category');
                END;

                CREATE TRIGGER cash_movements_valid_reversal BEFORE INSERT ON cash_movements
                WHEN NEW.reverses_id IS NOT NULL
                BEGIN
                    SELECT RAISE(ABORT, 'invalid reversal')
                    WHERE NOT EXISTS (
                        SELECT 1 FROM cash_movements AS o
                        WHERE o.id = NEW.reverses_id
                          AND o.reverses_id IS NULL
                          AND o.kind = NEW.kind
                          AND o.amount = -NEW.amount);
                END;

                CREATE TRIGGER cash_counts_forward BEFORE INSERT ON cash_counts
                WHEN EXISTS (
                    SELECT 1 FROM cash_counts AS c
                    WHERE c.last_invoice_id  > NEW.last_invoice_id
                       OR c.last_void_id     > NEW.last_void_id
                       OR c.last_expense_id  > NEW.last_expense_id
                       OR c.last_movement_id > NEW.last_movement_id)
                BEGIN
                    SELECT RAISE(ABORT, 'watermark moved back');
                END;
                """),

            // Dirham rate history. Append-only; a rate's entry time may not move back past an earlier one.
            new(4, """
                CREATE TABLE dirham_rates (
                    id                   INTEGER PRIMARY KEY,
                    entered_at_utc_ms    INTEGER NOT NULL,
                    piasters_per_dirham  INTEGER NOT NULL,
                    note                 TEXT,
                    CHECK (entered_at_utc_ms >= 0),
                    CHECK (piasters_per_dirham > 0),
                    CHECK (note IS NULL OR (length(note) BETWEEN 1 AND 200 AND note = trim(note)))
                ) STRICT;

                CREATE INDEX dirham_rates_by_entered ON dirham_rates (entered_at_utc_ms);

                CREATE TRIGGER dirham_rates_no_update BEFORE UPDATE ON dirham_rates BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                CREATE TRIGGER dirham_rates_no_delete BEFORE DELETE ON dirham_rates BEGIN SELECT RAISE(ABORT, 'append-only'); END;

                CREATE TRIGGER dirham_rates_forward BEFORE INSERT ON dirham_rates
                WHEN EXISTS (SELECT 1 FROM dirham_rates AS r WHERE r.entered_at_utc_ms > NEW.entered_at_utc_ms)
                BEGIN
                    SELECT RAISE(ABORT, 'rate time moved back');
                END;
                """),

            // Accounts and audit trail. Users are retired, never deleted, and at least one active manager must
            // remain. The audit log is hash-chained: prev_hash names the entry before it, and the chain trigger
            // refuses any insert that does not extend the tail.
            new(5, """
                CREATE TABLE users (
                    id                   INTEGER PRIMARY KEY,
                    login                TEXT    NOT NULL UNIQUE,
                    display_name         TEXT    NOT NULL,
                    role                 INTEGER NOT NULL,
                    is_active            INTEGER NOT NULL,
                    password_hash        BLOB    NOT NULL,
                    password_salt        BLOB    NOT NULL,
                    kdf_memory_kib       INTEGER NOT NULL,
                    kdf_iterations       INTEGER NOT NULL,
                    kdf_parallelism      INTEGER NOT NULL,
                    failed_attempts      INTEGER NOT NULL,
                    locked_until_utc_ms  INTEGER,
                    created_at_utc_ms    INTEGER NOT NULL,
                    CHECK (length(login) BETWEEN 3 AND 254),
                    CHECK (login = lower(trim(login))),
                    CHECK (length(display_name) BETWEEN 1 AND 60 AND display_name = trim(display_name)),
                    CHECK (role >= 1),
                    CHECK (is_active IN (0, 1)),
                    CHECK (length(password_hash) = 32),
                    CHECK (length(password_salt) = 16),
                    CHECK (kdf_memory_kib BETWEEN 8192 AND 1048576),
                    CHECK (kdf_iterations BETWEEN 1 AND 64),
                    CHECK (kdf_parallelism BETWEEN 1 AND 64),
                    CHECK (failed_attempts BETWEEN 0 AND 4),
                    CHECK (locked_until_utc_ms IS NULL OR locked_until_utc_ms >= 0),
                    CHECK (created_at_utc_ms >= 0)
                ) STRICT;

                CREATE TABLE audit_log (
                    id          INTEGER PRIMARY KEY,
                    at_utc_ms   INTEGER NOT NULL,
                    user_id     INTEGER NOT NULL REFERENCES users (id),
                    action      INTEGER NOT NULL,
                    subject_id  INTEGER,
                    amount      INTEGER,
                    detail      TEXT,
                    prev_hash   BLOB    NOT NULL,
                    hash        BLOB    NOT NULL UNIQUE,
                    CHECK (id >= 1),
                    CHECK (at_utc_ms >= 0),
                    CHECK (action >= 1),
                    CHECK (subject_id IS NULL OR subject_id >= 1),
                    CHECK (detail IS NULL OR (length(detail) BETWEEN 1 AND 200 AND detail = trim(detail))),
                    CHECK (length(prev_hash) = 32),
                    CHECK (length(hash) = 32)
                ) STRICT;

                CREATE INDEX audit_log_by_at ON audit_log (at_utc_ms);

                CREATE TRIGGER users_no_delete BEFORE DELETE ON users BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                CREATE TRIGGER users_frozen    BEFORE UPDATE OF id, login, created_at_utc_ms ON users BEGIN SELECT RAISE(ABORT, 'immutable'); END;

                CREATE TRIGGER users_keep_manager AFTER UPDATE OF role, is_active ON users
                WHEN NOT EXISTS (SELECT 1 FROM users WHERE role = 1 AND is_active = 1)
                BEGIN
                    SELECT RAISE(ABORT, 'no active manager');
                END;

                CREATE TRIGGER audit_log_no_update BEFORE UPDATE ON audit_log BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                CREATE TRIGGER audit_log_no_delete BEFORE DELETE ON audit_log BEGIN SELECT RAISE(ABORT, 'append-only'); END;

                CREATE TRIGGER audit_log_chain BEFORE INSERT ON audit_log
                WHEN NEW.id IS NOT (SELECT COALESCE(MAX(id), 0) + 1 FROM audit_log)
                  OR NEW.prev_hash IS NOT COALESCE((SELECT hash FROM audit_log WHERE id = NEW.id - 1), zeroblob(32))
                BEGIN
                    SELECT RAISE(ABORT, 'audit chain broken');
                END;
                """),

            // Catalog and purchases. A catalog item wraps an inventory item 1:1; its item id and creation time
            // are frozen. A purchase records how it was paid; a return is a reversal row with negative quantity
            // and cost that must mirror the purchase it undoes. An archived item takes no new purchases.
            new(6, """
                CREATE TABLE catalog_items (
                    item_id            INTEGER PRIMARY KEY REFERENCES inventory_items (id),
                    name               TEXT    NOT NULL UNIQUE,
                    barcode            TEXT    UNIQUE,
                    sale_price         INTEGER NOT NULL,
                    margin_percent     INTEGER NOT NULL,
                    is_archived        INTEGER NOT NULL,
                    created_at_utc_ms  INTEGER NOT NULL,
                    CHECK (length(name) BETWEEN 1 AND 80 AND name = trim(name)),
                    CHECK (barcode IS NULL OR (length(barcode) BETWEEN 1 AND 64 AND barcode = trim(barcode))),
                    CHECK (sale_price >= 0),
                    CHECK (margin_percent BETWEEN -100 AND 1000),
                    CHECK (is_archived IN (0, 1)),
                    CHECK (created_at_utc_ms >= 0)
                ) STRICT;

                CREATE TABLE purchases (
                    id                   INTEGER PRIMARY KEY,
                    item_id              INTEGER NOT NULL REFERENCES catalog_items (item_id),
                    created_at_utc_ms    INTEGER NOT NULL,
                    quantity             INTEGER NOT NULL,
                    currency             INTEGER NOT NULL,
                    unit_cost_fils       INTEGER,
                    piasters_per_dirham  INTEGER,
                    dirham_rate_id       INTEGER REFERENCES dirham_rates (id),
                    unit_cost_piasters   INTEGER,
                    total_cost           INTEGER NOT NULL,
                    note                 TEXT,
                    reverses_id          INTEGER UNIQUE REFERENCES purchases (id),
                    CHECK (created_at_utc_ms >= 0),
                    CHECK (currency IN (1, 2)),
                    CHECK ((reverses_id IS NULL AND quantity > 0 AND total_cost >= 0)
                        OR (reverses_id IS NOT NULL AND quantity < 0 AND total_cost <= 0)),
                    CHECK ((currency = 1) = (unit_cost_fils IS NOT NULL)),
                    CHECK ((currency = 1) = (piasters_per_dirham IS NOT NULL)),
                    CHECK ((currency = 1) = (dirham_rate_id IS NOT NULL)),
                    CHECK ((currency = 2) = (unit_cost_piasters IS NOT NULL)),
                    CHECK (unit_cost_fils IS NULL OR unit_cost_fils >= 0),
                    CHECK (piasters_per_dirham IS NULL OR piasters_per_dirham > 0),
                    CHECK (unit_cost_piasters IS NULL OR unit_cost_piasters >= 0),
                    CHECK (currency <> 2 OR total_cost = quantity * unit_cost_piasters),
                    CHECK (note IS NULL OR (length(note) BETWEEN 1 AND 200 AND note = trim(note)))
                ) STRICT;

                CREATE INDEX purchases_by_item    ON purchases (item_id, id);
                CREATE INDEX purchases_by_created ON purchases (created_at_utc_ms);

                CREATE TRIGGER catalog_items_no_delete BEFORE DELETE ON catalog_items BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                CREATE TRIGGER catalog_items_frozen    BEFORE UPDATE OF item_id, created_at_utc_ms ON catalog_items BEGIN SELECT RAISE(ABORT, 'immutable'); END;
                CREATE TRIGGER purchases_no_update     BEFORE UPDATE ON purchases BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                CREATE TRIGGER purchases_no_delete     BEFORE DELETE ON purchases BEGIN SELECT RAISE(ABORT, 'append-only'); END;

                CREATE TRIGGER purchases_valid_reversal BEFORE INSERT ON purchases
                WHEN NEW.reverses_id IS NOT NULL
                BEGIN
                    SELECT RAISE(ABORT, 'invalid reversal')
                    WHERE NOT EXISTS (
                        SELECT 1 FROM purchases AS o
                        WHERE o.id = NEW.reverses_id
                          AND o.reverses_id IS NULL
                          AND o.item_id = NEW.item_id
                          AND o.currency = NEW.currency
                          AND o.quantity = -NEW.quantity
                          AND o.total_cost = -NEW.total_cost
                          AND o.unit_cost_fils IS NEW.unit_cost_fils
                          AND o.piasters_per_dirham IS NEW.piasters_per_dirham
                          AND o.dirham_rate_id IS NEW.dirham_rate_id
                          AND o.unit_cost_piasters IS NEW.unit_cost_piasters);
                END;

                CREATE TRIGGER purchases_active_item BEFORE INSERT ON purchases
                WHEN NEW.reverses_id IS NULL
                 AND (SELECT is_archived FROM catalog_items WHERE item_id = NEW.item_id) = 1
                BEGIN
                    SELECT RAISE(ABORT, 'archived item');
                END;
                """),

            // Store settings: one editable row holding the shop's name, phone, footer and images; it is never
            // deleted.
            new(7, """
                CREATE TABLE store_settings (
                    id                 INTEGER PRIMARY KEY CHECK (id = 1),
                    shop_name          TEXT    NOT NULL,
                    shop_phone         TEXT,
                    footer             TEXT,
                    logo_png           BLOB,
                    stamp_png          BLOB,
                    signature_png      BLOB,
                    updated_at_utc_ms  INTEGER NOT NULL,
                    CHECK (length(shop_name) BETWEEN 1 AND 40 AND shop_name = trim(shop_name)),
                    CHECK (shop_phone IS NULL OR (length(shop_phone) BETWEEN 1 AND 40 AND shop_phone = trim(shop_phone))),
                    CHECK (footer IS NULL OR (length(footer) BETWEEN 1 AND 200 AND footer = trim(footer))),
                    CHECK (logo_png IS NULL OR length(logo_png) BETWEEN 1 AND 1048576),
                    CHECK (stamp_png IS NULL OR length(stamp_png) BETWEEN 1 AND 1048576),
                    CHECK (signature_png IS NULL OR length(signature_png) BETWEEN 1 AND 1048576),
                    CHECK (updated_at_utc_ms >= 0)
                ) STRICT;

                CREATE TRIGGER store_settings_no_delete BEFORE DELETE ON store_settings BEGIN SELECT RAISE(ABORT, 'keep-settings'); END;
                """),

            // Customers, invoice payment methods, customer payments, and the cash-count watermark for payments.
            // A bank payment requires a transaction number, and a credit sale requires a customer.
            new(8, """
                CREATE TABLE customers (
                    id                  INTEGER PRIMARY KEY,
                    name                TEXT    NOT NULL UNIQUE,
                    phone               TEXT,
                    is_wholesale        INTEGER NOT NULL DEFAULT 0,
                    created_at_utc_ms   INTEGER NOT NULL,
                    CHECK (length(name) BETWEEN 1 AND 80 AND name = trim(name)),
                    CHECK (phone IS NULL OR length(phone) BETWEEN 3 AND 20),
                    CHECK (is_wholesale IN (0, 1)),
                    CHECK (created_at_utc_ms >= 0)
                ) STRICT;

                CREATE TRIGGER customers_no_delete BEFORE DELETE ON customers BEGIN SELECT RAISE(ABORT, 'keep-customers'); END;

                CREATE TABLE invoice_payments (
                    invoice_id          INTEGER PRIMARY KEY REFERENCES invoices (id),
                    method              TEXT    NOT NULL,
                    transaction_number       TEXT    UNIQUE,
                    transferred_amount  INTEGER,
                    customer_id         INTEGER REFERENCES customers (id),
                    CHECK (method IN ('cash', 'bank', 'credit')),
                    CHECK (method <> 'credit' OR customer_id IS NOT NULL),
                    CHECK ((method = 'bank') = (transaction_number IS NOT NULL)),
                    CHECK (transaction_number IS NULL OR length(transaction_number) BETWEEN 4 AND 64),
                    CHECK (transferred_amount IS NULL OR (method = 'bank' AND transferred_amount >= 1))
                ) STRICT;

                CREATE TRIGGER invoice_payments_no_update BEFORE UPDATE ON invoice_payments BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                CREATE TRIGGER invoice_payments_no_delete BEFORE DELETE ON invoice_payments BEGIN SELECT RAISE(ABORT, 'append-only'); END;

                CREATE INDEX invoice_payments_by_customer ON invoice_payments (customer_id);

                CREATE TABLE customer_payments (
                    id                  INTEGER PRIMARY KEY,
                    customer_id         INTEGER NOT NULL REFERENCES customers (id),
                    created_at_utc_ms   INTEGER NOT NULL,
                    amount              INTEGER NOT NULL,
                    method              TEXT    NOT NULL,
                    transaction_number  TEXT    UNIQUE,
                    transferred_amount  INTEGER,
                    note                TEXT,
                    CHECK (created_at_utc_ms >= 0),
                    CHECK (amount >= 1),
                    CHECK (method IN ('cash', 'bank')),
                    CHECK ((method = 'bank') = (transaction_number IS NOT NULL)),
                    CHECK (transaction_number IS NULL OR length(transaction_number) BETWEEN 4 AND 64),
                    CHECK (transferred_amount IS NULL OR (method = 'bank' AND transferred_amount >= 1)),
                    CHECK (note IS NULL OR (length(note) BETWEEN 1 AND 200 AND note = trim(note)))
                ) STRICT;

                CREATE TRIGGER customer_payments_no_update BEFORE UPDATE ON customer_payments BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                CREATE TRIGGER customer_payments_no_delete BEFORE DELETE ON customer_payments BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                CREATE INDEX customer_payments_by_customer ON customer_payments (customer_id);

                CREATE TABLE cash_count_payments (
                    count_id         INTEGER PRIMARY KEY REFERENCES cash_counts (id),
                    last_payment_id  INTEGER NOT NULL,
                    CHECK (last_payment_id >= 0)
                ) STRICT;

                CREATE TRIGGER cash_count_payments_no_update BEFORE UPDATE ON cash_count_payments BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                CREATE TRIGGER cash_count_payments_no_delete BEFORE DELETE ON cash_count_payments BEGIN SELECT RAISE(ABORT, 'append-only'); END;
                """),
        };
    }
}
