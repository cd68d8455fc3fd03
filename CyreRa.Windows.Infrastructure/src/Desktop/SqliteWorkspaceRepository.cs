/*
 * Stores workspaces, their ordered entries, clone profiles and a single settings row in one SQLite
 * file, and hands them back as a validated DesktopSnapshot. The constructor first inspects an
 * existing file read-only. It then reopens it read-write, creates the schema or migrates version 1
 * to 2, and validates everything before committing. Each later operation holds the gate lock and
 * runs in one transaction through Read or Mutate. Both re-check integrity, schema version and
 * foreign keys, and re-read every row through the Validate overloads. Mutate also re-reads after
 * the change, so any write that leaves an invalid row is rolled back. SQLite errors surface as
 * ProbeException codes.
 */
using Microsoft.Data.Sqlite;
using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure.Desktop;

/// <summary>An atomic store whose staged visibility exactly matches committed SQLite rows.</summary>
public sealed class SqliteWorkspaceRepository : IWorkspaceRepository, IDisposable
{
    /// <summary>
    /// One connection is shared by every operation, so gate serializes all use of it and of
    /// disposed.
    /// </summary>
    private readonly SqliteConnection connection; private readonly object gate = new(); private bool disposed;

    /// <summary>
    /// Version 1 schema. The settings CHECK(id=1) allows a single row, and the INSERT seeds it.
    /// Entry kind 2 must carry a clone_id and the other kinds must not.
    /// UNIQUE(workspace_id,clone_id) lets each clone appear once per workspace, while NULL
    /// clone_ids never collide. Deleting a workspace or a clone cascades to its entries.
    /// </summary>
    private const string Schema = """
        CREATE TABLE workspaces(id TEXT PRIMARY KEY NOT NULL, name TEXT NOT NULL);
        CREATE TABLE clones(id TEXT PRIMARY KEY NOT NULL, name TEXT NOT NULL,
            kind INTEGER NOT NULL CHECK(kind BETWEEN 0 AND 2), source TEXT NOT NULL,
            state INTEGER NOT NULL CHECK(state BETWEEN 0 AND 3), icon_path TEXT NOT NULL, error_code TEXT NOT NULL);
        CREATE TABLE entries(id TEXT PRIMARY KEY NOT NULL, workspace_id TEXT NOT NULL REFERENCES workspaces(id) ON DELETE CASCADE,
            kind INTEGER NOT NULL CHECK(kind BETWEEN 0 AND 2), name TEXT NOT NULL, target TEXT NOT NULL,
            clone_id TEXT REFERENCES clones(id) ON DELETE CASCADE, note TEXT NOT NULL,
            CHECK((kind=2 AND clone_id IS NOT NULL) OR (kind<>2 AND clone_id IS NULL)), UNIQUE(workspace_id,clone_id));
        CREATE INDEX entries_clone ON entries(clone_id);
        CREATE TABLE settings(id INTEGER PRIMARY KEY CHECK(id=1), language TEXT NOT NULL, theme TEXT NOT NULL,
            sandboxie_path TEXT NOT NULL, license_reviewed INTEGER NOT NULL CHECK(license_reviewed IN (0,1)),
            minimize_to_tray INTEGER NOT NULL CHECK(minimize_to_tray IN (0,1)));
        INSERT INTO settings VALUES(1,'zh-CN','system','',0,0);
        """;
    /// <summary>
    /// Runs inside the setup transaction. sort_order=rowid keeps the rowid order that version 1
    /// reads used, and the oldest workspace by rowid becomes the default.
    /// </summary>
    private const string MigrationToVersionTwo = """
        ALTER TABLE settings ADD COLUMN default_workspace_id TEXT REFERENCES workspaces(id) ON DELETE SET NULL;
        ALTER TABLE entries ADD COLUMN sort_order INTEGER NOT NULL DEFAULT 0;
        UPDATE entries SET sort_order=rowid;
        UPDATE settings SET default_workspace_id=(SELECT id FROM workspaces ORDER BY rowid LIMIT 1) WHERE id=1;
        CREATE INDEX entries_order ON entries(workspace_id,sort_order);
        PRAGMA user_version=2;
        """;

    public SqliteWorkspaceRepository(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        // The database is always the file cyrera.db inside the fully resolved data directory.
        var file = Path.Combine(Path.GetFullPath(dataDirectory), "cyrera.db");
        ProbeStore.RequirePlainAncestors(Path.GetDirectoryName(file));
        // A same-name link does not make the destination root a plain ancestor.
        try { if ((System.IO.File.GetAttributes(file) & System.IO.FileAttributes.ReparsePoint) != 0) throw Invalid("linked_database_rejected"); }
        catch (System.IO.FileNotFoundException) { }
        catch (System.IO.DirectoryNotFoundException) { }
        // The directory is created only after the path checks above have passed.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        SqliteConnection? created = null;
        try
        {
            // Inspect first so corrupt, newer-schema, foreign, or empty files are never changed merely
            // by selecting them.
            if (File.Exists(file))
            {
                // SQLite would treat a zero-length file as a fresh database and build the schema
                // in it, so an empty existing file is refused instead.
                if (new FileInfo(file).Length == 0) throw Invalid("database_corrupt");
                // A read-only connection cannot alter the file, even if Inspect then rejects it.
                using var probe = Open(file, SqliteOpenMode.ReadOnly);
                using var transaction = probe.BeginTransaction(deferred: true);
                Inspect(probe, transaction, true);
                transaction.Commit();
            }
            // ReadWriteCreate creates the file when it does not exist; a new file reports
            // user_version 0.
            created = Open(file, SqliteOpenMode.ReadWriteCreate);
            using var setup = created.BeginTransaction();
            // Inspection is repeated under the write transaction because the probe transaction has
            // already ended. Version 0 gets past Inspect only when the file holds no user objects.
            var version = Inspect(created, setup, true);
            if (version == 0)
            {
                Execute(created, setup, Schema);
                Execute(created, setup, "PRAGMA user_version=1;");
                version = 1;
            }
            // A brand-new file reaches here at version 1, so it goes 0→1→2 within one transaction.
            if (version == 1) Execute(created, setup, MigrationToVersionTwo);
            // Reads and validates all migrated rows; any failure throws before Commit, and
            // disposing the uncommitted transaction rolls back the schema and migration.
            Snapshot(created, setup);
            // The field is set only after a successful commit; every failure path disposes the
            // connection instead.
            setup.Commit(); connection = created;
        }
        catch (SqliteException) { created?.Dispose(); throw Invalid("database_unavailable"); }
        catch { created?.Dispose(); throw; }
    }

    /// <summary>
    /// Runs Inspect with allowEmpty false, so only a version 2 database is readable after
    /// construction. The deferred transaction gives Inspect and Snapshot one consistent view.
    /// </summary>
    public DesktopSnapshot Read()
    {
        lock (gate)
        {
            ThrowIfDisposed();
            try
            {
                using var transaction = connection.BeginTransaction(deferred: true);
                Inspect(connection, transaction, false);
                var snapshot = Snapshot(connection, transaction); transaction.Commit(); return snapshot;
            }
            catch (SqliteException) { throw Invalid("database_unavailable"); }
        }
    }

    public void SaveWorkspace(Workspace workspace)
    {
        Validate(workspace);
        Mutate(transaction =>
        {
            // Upsert by id: an existing workspace keeps its rowid, and so its place in the order,
            // and only its name changes.
            Execute(connection, transaction, "INSERT INTO workspaces(id,name) VALUES($id,$name) ON CONFLICT(id) DO UPDATE SET name=excluded.name;", ("$id", Id(workspace.Id)), ("$name", workspace.Name));
            // The first workspace saved while no default is set becomes the default.
            Execute(connection, transaction, "UPDATE settings SET default_workspace_id=$id WHERE id=1 AND default_workspace_id IS NULL;", ("$id", Id(workspace.Id)));
        });
    }

    /// <summary>
    /// Deleting an unknown id changes nothing. The workspace's entries go with it through the
    /// cascade.
    /// </summary>
    public void DeleteWorkspace(Guid id)
    {
        ValidateId(id);
        Mutate(transaction =>
        {
            using var command = Command(connection, transaction, "SELECT default_workspace_id FROM settings WHERE id=1;");
            // Read before the DELETE, because ON DELETE SET NULL would already have cleared the
            // column. The string comparison works because ids are always stored in "D" format.
            bool deletedDefault = command.ExecuteScalar() as string == Id(id);
            Execute(connection, transaction, "DELETE FROM workspaces WHERE id=$id;", ("$id", Id(id)));
            // The oldest remaining workspace by rowid takes over; if none remain, the default
            // stays NULL.
            if (deletedDefault) Execute(connection, transaction, "UPDATE settings SET default_workspace_id=(SELECT id FROM workspaces ORDER BY rowid LIMIT 1) WHERE id=1;");
        });
    }

    public void SetDefaultWorkspace(Guid id)
    {
        ValidateId(id);
        Mutate(transaction =>
        {
            // Checking explicitly yields workspace_missing instead of a foreign key error, which
            // Mutate would report as database_write_failed.
            using (var command = Command(connection, transaction, "SELECT 1 FROM workspaces WHERE id=$id;", ("$id", Id(id)))) if (command.ExecuteScalar() is null) throw Invalid("workspace_missing");
            Execute(connection, transaction, "UPDATE settings SET default_workspace_id=$id WHERE id=1;", ("$id", Id(id)));
        });
    }

    public void SaveEntry(WorkspaceEntry entry)
    {
        Validate(entry);
        Mutate(transaction =>
        {
            // A missing clone gives clone_missing. The workspace is not pre-checked, so an unknown
            // workspace fails as a foreign key error.
            if (entry.CloneId is { } reference) RequireClone(transaction, reference);
            // A new entry goes to the end of its workspace: with orders 0,1,2 the subquery yields
            // 3, and with none it yields 0. On update the entry keeps its position while it stays
            // in the same workspace. Moving it to another workspace appends it there, because the
            // subquery was evaluated for $workspace.
            Execute(connection, transaction, """
                INSERT INTO entries(id,workspace_id,kind,name,target,clone_id,note,sort_order)
                VALUES($id,$workspace,$kind,$name,$target,$clone,$note,
                    (SELECT COALESCE(MAX(sort_order),-1)+1 FROM entries WHERE workspace_id=$workspace))
                ON CONFLICT(id) DO UPDATE SET workspace_id=excluded.workspace_id,kind=excluded.kind,
                    name=excluded.name,target=excluded.target,clone_id=excluded.clone_id,note=excluded.note,
                    sort_order=CASE WHEN entries.workspace_id=excluded.workspace_id THEN entries.sort_order ELSE excluded.sort_order END;
                """, ("$id", Id(entry.Id)), ("$workspace", Id(entry.WorkspaceId)), ("$kind", (int)entry.Kind), ("$name", entry.Name), ("$target", entry.Target), ("$clone", entry.CloneId is { } cloneId ? Id(cloneId) : DBNull.Value), ("$note", entry.Note));
        });
    }

    public void RemoveEntry(Guid id)
    {
        // An unknown id is a no-op. Deletion can leave gaps in sort_order, which ordering
        // tolerates and MoveEntry renumbers.
        ValidateId(id); Mutate(transaction => Execute(connection, transaction, "DELETE FROM entries WHERE id=$id;", ("$id", Id(id))));
    }

    public void MoveEntry(Guid id, Guid beforeId)
    {
        ValidateId(id); ValidateId(beforeId);
        Mutate(transaction =>
        {
            // The snapshot supplies the current order: entries sorted by workspace, sort_order,
            // then rowid.
            var snapshot = Snapshot(connection, transaction);
            var entry = snapshot.Entries.SingleOrDefault(e => e.Id == id) ?? throw Invalid("entry_missing");
            var target = snapshot.Entries.SingleOrDefault(e => e.Id == beforeId) ?? throw Invalid("entry_missing");
            if (entry.WorkspaceId != target.WorkspaceId) throw Invalid("entry_workspace_mismatch");
            // Returns only after the existence and workspace checks, so moving an entry before
            // itself still rejects unknown ids.
            if (id == beforeId) return;
            var identifiers = snapshot.Entries.Where(e => e.WorkspaceId == entry.WorkspaceId).Select(e => e.Id).ToList();
            // Removing first makes IndexOf point at the position in the shortened list. For
            // example, [A,B,C,D] moving D before B: removal gives [A,B,C], IndexOf(B)=1, insertion
            // gives [A,D,B,C].
            identifiers.Remove(id); identifiers.Insert(identifiers.IndexOf(beforeId), id);
            // Rewrites the whole workspace as 0..n-1, which also closes gaps left by removals.
            for (int i = 0; i < identifiers.Count; i++) Execute(connection, transaction, "UPDATE entries SET sort_order=$order WHERE id=$id;", ("$order", i), ("$id", Id(identifiers[i])));
        });
    }

    public void SaveClone(CloneProfile clone)
    {
        Validate(clone);
        Mutate(transaction =>
        {
            var existing = FindClone(transaction, clone.Id);
            // A stored clone's kind never changes. Its source may change only for Website clones.
            if (existing is not null && (existing.Kind != clone.Kind || (existing.Kind != CloneKind.Website && existing.Source != clone.Source))) throw Invalid("clone_identity_immutable");
            // Once a clone is Deleting, any later save must keep it Deleting until
            // CompleteCloneDeletion removes it.
            if (existing?.State == CloneState.Deleting && clone.State != CloneState.Deleting) throw Invalid("clone_deletion_pending");
            // The conflict update leaves kind untouched, consistent with the identity rule above.
            Execute(connection, transaction, """
                INSERT INTO clones(id,name,kind,source,state,icon_path,error_code)
                VALUES($id,$name,$kind,$source,$state,$icon,$error)
                ON CONFLICT(id) DO UPDATE SET name=excluded.name,source=excluded.source,state=excluded.state,
                    icon_path=excluded.icon_path,error_code=excluded.error_code;
                """, ("$id", Id(clone.Id)), ("$name", clone.Name), ("$kind", (int)clone.Kind), ("$source", clone.Source), ("$state", (int)clone.State), ("$icon", clone.IconPath), ("$error", clone.ErrorCode));
        });
    }

    /// <summary>
    /// Second step of deletion: the clone must already be saved as Deleting. The row delete
    /// cascades to every entry referencing the clone.
    /// </summary>
    public void CompleteCloneDeletion(Guid id)
    {
        ValidateId(id);
        Mutate(transaction => { if (RequireClone(transaction, id).State != CloneState.Deleting) throw Invalid("clone_deletion_not_started"); Execute(connection, transaction, "DELETE FROM clones WHERE id=$id;", ("$id", Id(id))); });
    }

    /// <summary>
    /// Overwrites every settings column, including the default workspace. Validate does not check
    /// that the workspace exists, so an unknown id fails as a foreign key error.
    /// </summary>
    public void SaveSettings(DesktopSettings settings)
    {
        Validate(settings);
        Mutate(transaction => Execute(connection, transaction, """
            UPDATE settings SET language=$language,theme=$theme,sandboxie_path=$path,
                license_reviewed=$reviewed,minimize_to_tray=$tray,default_workspace_id=$default WHERE id=1;
            """, ("$language", settings.Language), ("$theme", settings.Theme), ("$path", settings.SandboxiePath), ("$reviewed", settings.LicenseReviewed ? 1 : 0), ("$tray", settings.MinimizeToTray ? 1 : 0), ("$default", settings.DefaultWorkspaceId is { } id ? Id(id) : DBNull.Value)));
    }

    public void AddClonesToWorkspace(Guid workspaceId, IReadOnlyList<Guid> cloneIds)
    {
        ValidateId(workspaceId); ArgumentNullException.ThrowIfNull(cloneIds);
        // Duplicates are dropped first, so each clone is processed once, in order of first
        // appearance.
        var ids = cloneIds.Distinct().ToArray(); foreach (var id in ids) ValidateId(id);
        Mutate(transaction =>
        {
            // With an empty list this check still runs, and the transaction commits with no
            // change.
            using (var command = Command(connection, transaction, "SELECT 1 FROM workspaces WHERE id=$id;", ("$id", Id(workspaceId)))) if (command.ExecuteScalar() is null) throw Invalid("workspace_missing");
            foreach (var id in ids)
            {
                // Any missing clone throws and rolls back the clones already added in this call.
                // New entries copy the clone's current name, get an empty target and note, and are
                // appended in list order.
                var profile = RequireClone(transaction, id);
                // Clone identity is the workspace-unique join key. Re-adding one
                // leaves the existing user entry, including note, unchanged.
                Execute(connection, transaction, """
                    INSERT INTO entries(id,workspace_id,kind,name,target,clone_id,note,sort_order)
                    VALUES($id,$workspace,2,$name,'',$clone,'',
                        (SELECT COALESCE(MAX(sort_order),-1)+1 FROM entries WHERE workspace_id=$workspace))
                    ON CONFLICT(workspace_id,clone_id) DO NOTHING;
                    """, ("$id", Id(Guid.NewGuid())), ("$workspace", Id(workspaceId)), ("$name", profile.Name), ("$clone", Id(id)));
            }
        });
    }

    public void Dispose()
    {
        // Repeated calls are harmless. Later Read or Mutate calls throw ObjectDisposedException.
        lock (gate) { if (disposed) return; disposed = true; connection.Dispose(); }
    }

    /// <summary>
    /// Inspect rejects a database that is not at version 2 before the action runs. The Snapshot
    /// afterwards re-reads and validates every row, so an action that stores an invalid row throws
    /// before Commit. A ProbeException from the action or from validation propagates unchanged,
    /// while SQLite errors become database_write_failed. Either way the using disposes the
    /// uncommitted transaction and the change is rolled back.
    /// </summary>
    private void Mutate(Action<SqliteTransaction> action)
    {
        lock (gate)
        {
            ThrowIfDisposed();
            try
            {
                using var transaction = connection.BeginTransaction();
                Inspect(connection, transaction, false);
                action(transaction);
                Snapshot(connection, transaction);
                transaction.Commit();
            }
            catch (SqliteException) { throw Invalid("database_write_failed"); }
        }
    }

    private CloneProfile RequireClone(SqliteTransaction transaction, Guid id) => FindClone(transaction, id) ?? throw Invalid("clone_missing");

    private CloneProfile? FindClone(SqliteTransaction transaction, Guid id)
    {
        using var command = Command(connection, transaction, "SELECT id,name,kind,source,state,icon_path,error_code FROM clones WHERE id=$id;", ("$id", Id(id)));
        using var reader = command.ExecuteReader(); return reader.Read() ? ReadClone(reader) : null;
    }

    private static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        // With pooling off, disposing the connection closes the file. ForeignKeys enables the ON
        // DELETE actions that the repository's deletes rely on.
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false, ForeignKeys = true, DefaultTimeout = 10 };
        var result = new SqliteConnection(builder.ToString());
        try { result.Open(); return result; }
        catch { result.Dispose(); throw; }
    }

    private static int Inspect(SqliteConnection db, SqliteTransaction transaction, bool allowEmpty)
    {
        // quick_check must return exactly one row reading "ok"; any other result counts as
        // corruption.
        using (var check = Command(db, transaction, "PRAGMA quick_check;")) using (var reader = check.ExecuteReader()) if (!reader.Read() || reader.GetString(0) != "ok" || reader.Read()) throw Invalid("database_corrupt");
        int version;
        using (var command = Command(db, transaction, "PRAGMA user_version;")) version = Convert.ToInt32(command.ExecuteScalar());
        if (version > 2) throw Invalid("database_newer_version");
        // Version 0 is accepted only during construction; version 1 must be migrated there first.
        if (version < 0 || (version == 0 && !allowEmpty)) throw Invalid("database_unknown_schema");
        if (version == 1 && !allowEmpty) throw Invalid("database_migration_required");
        if (version == 0)
        {
            using var command = Command(db, transaction, "SELECT COUNT(*) FROM sqlite_master WHERE name NOT LIKE 'sqlite_%';");
            // A version 0 file containing tables or indexes is a database from elsewhere and is
            // refused rather than overwritten.
            if (Convert.ToInt64(command.ExecuteScalar()) != 0) throw Invalid("database_unknown_schema");
        }
        else
        {
            // A corrupt relationship is reported as validation failure rather than
            // creating a best-effort in-memory snapshot that could hide damage.
            using (var command = Command(db, transaction, "PRAGMA foreign_key_check;")) using (var reader = command.ExecuteReader()) if (reader.Read()) throw Invalid("database_corrupt");
            // Reads and validates all rows using the queries that match this version's columns.
            Snapshot(db, transaction, version);
        }
        return version;
    }

    /// <summary>
    /// Every row passes through Validate, so stored data that the write paths would reject makes
    /// the read throw. Workspaces come back with the default first, then in insertion order.
    /// Entries are grouped by workspace and follow sort_order, with rowid breaking ties. Version 1
    /// has no default_workspace_id or sort_order columns, so it orders by rowid and selects NULL
    /// for the default.
    /// </summary>
    private static DesktopSnapshot Snapshot(SqliteConnection db, SqliteTransaction transaction, int version = 2)
    {
        var workspaces = new List<Workspace>(); var entries = new List<WorkspaceEntry>(); var clones = new List<CloneProfile>();
        using (var command = Command(db, transaction, version == 1 ? "SELECT id,name FROM workspaces ORDER BY rowid;" : "SELECT id,name FROM workspaces ORDER BY CASE id WHEN (SELECT default_workspace_id FROM settings WHERE id=1) THEN 0 ELSE 1 END,rowid;")) using (var reader = command.ExecuteReader()) while (reader.Read()) { var value = new Workspace(ParseId(reader.GetString(0)), reader.GetString(1)); Validate(value); workspaces.Add(value); }
        using (var command = Command(db, transaction, "SELECT id,name,kind,source,state,icon_path,error_code FROM clones ORDER BY rowid;")) using (var reader = command.ExecuteReader()) while (reader.Read()) clones.Add(ReadClone(reader));
        using (var command = Command(db, transaction, version == 1 ? "SELECT id,workspace_id,kind,name,target,clone_id,note FROM entries ORDER BY rowid;" : "SELECT id,workspace_id,kind,name,target,clone_id,note FROM entries ORDER BY workspace_id,sort_order,rowid;")) using (var reader = command.ExecuteReader()) while (reader.Read())
        {
            var value = new WorkspaceEntry(ParseId(reader.GetString(0)), ParseId(reader.GetString(1)), (EntryKind)reader.GetInt32(2), reader.GetString(3), reader.GetString(4), reader.IsDBNull(5) ? null : ParseId(reader.GetString(5)), reader.GetString(6)); Validate(value); entries.Add(value);
        }
        using (var command = Command(db, transaction, version == 1 ? "SELECT language,theme,sandboxie_path,license_reviewed,minimize_to_tray,NULL FROM settings WHERE id=1;" : "SELECT language,theme,sandboxie_path,license_reviewed,minimize_to_tray,default_workspace_id FROM settings WHERE id=1;")) using (var reader = command.ExecuteReader())
        {
            // The schema seeds this row and its CHECK allows only id 1, so its absence is reported
            // as its own failure.
            if (!reader.Read()) throw Invalid("database_settings_missing");
            var value = new DesktopSettings(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetBoolean(3), reader.GetBoolean(4), reader.IsDBNull(5) ? null : ParseId(reader.GetString(5))); Validate(value);
            return new DesktopSnapshot(workspaces.AsReadOnly(), entries.AsReadOnly(), clones.AsReadOnly(), value);
        }
    }

    /// <summary>
    /// Expects the column order id, name, kind, source, state, icon_path, error_code, as in both
    /// clone SELECTs.
    /// </summary>
    private static CloneProfile ReadClone(SqliteDataReader reader)
    {
        var value = new CloneProfile(ParseId(reader.GetString(0)), reader.GetString(1), (CloneKind)reader.GetInt32(2), reader.GetString(3), (CloneState)reader.GetInt32(4), reader.GetString(5), reader.GetString(6)); Validate(value); return value;
    }

    private static void Validate(Workspace value) { ValidateId(value.Id); ValidateName(value.Name); }
    private static void Validate(WorkspaceEntry value)
    {
        ValidateId(value.Id); ValidateId(value.WorkspaceId); ValidateName(value.Name);
        if (!Enum.IsDefined(value.Kind) || value.Note is null || value.Note.Length > 10000 || value.Note.Contains('\0')) throw Invalid("invalid_entry");
        if (value.Kind == EntryKind.Clone)
        {
            if (value.CloneId is not { } clone) throw Invalid("invalid_clone_reference");
            ValidateId(clone);
            // A clone entry's target is free text and may be empty, as AddClonesToWorkspace stores
            // it; it has only length and NUL limits.
            if (value.Target is null || value.Target.Length > 32767 || value.Target.Contains('\0')) throw Invalid("invalid_target");
        }
        else
        {
            if (value.CloneId is not null) throw Invalid("invalid_clone_reference");
            // Website entries need an http(s) URL, while the other non-clone kind needs a fully
            // qualified path.
            if (value.Kind == EntryKind.Website) ValidateUrl(value.Target);
            else ValidatePath(value.Target);
        }
    }
    private static void Validate(CloneProfile value)
    {
        ValidateId(value.Id); ValidateName(value.Name); if (!Enum.IsDefined(value.Kind) || !Enum.IsDefined(value.State)) throw Invalid("invalid_clone_state");
        if (value.Kind == CloneKind.Website) ValidateUrl(value.Source); else ValidatePath(value.Source);
        if (value.IconPath is null) throw Invalid("invalid_icon_path");
        // An empty icon path is allowed; a non-empty one must pass the path rules.
        if (value.IconPath.Length != 0) ValidatePath(value.IconPath);
        // The error code may be empty. Otherwise it is at most 200 characters drawn from ASCII
        // letters, digits, '-', '.' and '_'.
        if (value.ErrorCode is null || value.ErrorCode.Length > 200 || value.ErrorCode.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_')) throw Invalid("invalid_error_code");
    }
    private static void Validate(DesktopSettings value)
    {
        if (value.Language is not ("zh-CN" or "en-US") || value.Theme is not ("system" or "light" or "dark")) throw Invalid("invalid_settings");
        // An empty path is accepted; a non-empty one must be a valid fully qualified path.
        if (value.SandboxiePath is null) throw Invalid("invalid_settings"); if (value.SandboxiePath.Length != 0) ValidatePath(value.SandboxiePath); if (value.DefaultWorkspaceId is { } id) ValidateId(id);
    }
    /// <summary>
    /// A name must have non-whitespace content, be at most 200 characters and contain no control
    /// characters.
    /// </summary>
    private static void ValidateName(string? name) { if (string.IsNullOrWhiteSpace(name) || name.Length > 200 || name.Any(char.IsControl)) throw Invalid("invalid_name"); }
    private static void ValidateUrl(string value)
    {
        // Accepts only absolute http or https URLs with a host and no user-info part, up to 8192
        // characters.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 8192 || value.Any(char.IsControl) || !Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo)) throw Invalid("invalid_website_url");
    }
    private static void ValidatePath(string value)
    {
        // The path must be fully qualified and free of control characters and of quote, angle
        // bracket, pipe and wildcard characters.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 32767 || value.Any(char.IsControl) || value.IndexOfAny(['"', '<', '>', '|', '*', '?']) >= 0 || !Path.IsPathFullyQualified(value)) throw Invalid("invalid_application_path");
    }
    private static void ValidateId(Guid id) { if (id == Guid.Empty) throw Invalid("invalid_identity"); }
    /// <summary>
    /// Only the hyphenated "D" form that Id writes is accepted, so stored text and freshly
    /// formatted ids compare equal as strings.
    /// </summary>
    private static Guid ParseId(string value) { if (!Guid.TryParseExact(value, "D", out var id) || id == Guid.Empty) throw Invalid("database_invalid_identity"); return id; }
    private static string Id(Guid id) => id.ToString("D");
    private static ProbeException Invalid(string code) => new(code);
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(disposed, this);
    /// <summary>
    /// Parameters are bound by name, and the caller owns and disposes the returned command.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection db, SqliteTransaction transaction, string sql, params (string Name, object? Value)[] values)
    {
        var command = db.CreateCommand(); command.Transaction = transaction; command.CommandText = sql; foreach (var value in values) command.Parameters.AddWithValue(value.Name, value.Value); return command;
    }
    /// <summary>
    /// Returns the affected row count, which the callers here do not use.
    /// </summary>
    private static int Execute(SqliteConnection db, SqliteTransaction transaction, string sql, params (string Name, object? Value)[] values)
    {
        using var command = Command(db, transaction, sql, values); return command.ExecuteNonQuery();
    }
}
