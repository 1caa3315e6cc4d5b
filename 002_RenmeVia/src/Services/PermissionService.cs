/*
 * Reads and writes per-user, per-resource permission rows in MySQL and answers access checks from
 * them, starting from either the signed-in principal's claims or a user id. The permission lookups
 * open their own connection and resolve or load the user. They call EnsurePermissionsAsync to
 * insert default rows for catalog resources the user lacks, then load the stored rows and merge
 * them with catalog defaults. Create and update run in one transaction: validate, check username
 * uniqueness, write the user row, upsert one permission row per catalog entry, commit, then reload
 * through GetUserDetailAsync. PermissionCatalog.All drives seeding, upserting and the order of
 * returned assignments.
 */
using System.Data;
using System.Security.Claims;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Security;
using RenmeVia.Services;

namespace RenmeVia.Services;

public sealed class PermissionService
{
    /// <summary>
    /// Exposes the catalog list directly, so callers see the same entries that drive seeding and
    /// upserts here.
    /// </summary>
    public IReadOnlyList<PermissionDefinition> Definitions => PermissionCatalog.All;

    /// <summary>
    /// Seeds missing rows before loading, so the result has a stored row behind every catalog
    /// entry. For a root principal, BuildAssignments reports full grants whatever is stored.
    /// </summary>
    public async Task<CurrentUserPermissions> GetCurrentUserPermissionsAsync(ClaimsPrincipal principal, CancellationToken cancellationToken)
    {
        var user = ResolveUser(principal);
        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        // Ensure must run before load so that a user seen for the first time gets persisted
        // default rows, not only computed ones.
        await EnsurePermissionsAsync(connection, user, cancellationToken);
        var stored = await LoadPermissionsAsync(connection, user.UserId, cancellationToken);
        return BuildCurrentUserPermissions(user, stored);
    }

    /// <summary>
    /// Root principals return true without opening a connection. Every other call queries the
    /// database and may run seeding inserts first.
    /// </summary>
    public async Task<bool> HasPermissionAsync(ClaimsPrincipal principal, string resourceKey, RenmeVia.Security.PermissionAction action, CancellationToken cancellationToken)
    {
        var user = ResolveUser(principal);
        if (user.IsRoot)
        {
            return true;
        }

        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        await EnsurePermissionsAsync(connection, user, cancellationToken);
        var stored = await LoadPermissionsAsync(connection, user.UserId, cancellationToken);
        // A key with no stored row, such as a resourceKey outside the catalog (seeding only covers
        // catalog entries), falls back to the computed default grant rather than to denial.
        var grant = stored.TryGetValue(resourceKey, out var value)
            ? value
            : PermissionCatalog.BuildDefaultGrant(user.Username, user.Role, resourceKey);

        // Any action value outside the four named ones is checked as Read.
        return action switch
        {
            RenmeVia.Security.PermissionAction.Read => grant.CanRead,
            RenmeVia.Security.PermissionAction.Create => grant.CanCreate,
            RenmeVia.Security.PermissionAction.Update => grant.CanUpdate,
            RenmeVia.Security.PermissionAction.Delete => grant.CanDelete,
            _ => grant.CanRead
        };
    }

    /// <summary>
    /// Lists non-deleted users sorted by name and leaves out any account whose trimmed, lower-cased
    /// name is root. No permissions are loaded here.
    /// </summary>
    public async Task<IReadOnlyList<ManagedUserSummary>> ListUsersAsync(CancellationToken cancellationToken)
    {
        var result = new List<ManagedUserSummary>();

        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        const string sql = @"SELECT Local_Kullanici_UUID, Kullanici_Adi, Kullanici_Rol, IsRoot, isDeleted
FROM local_kullanici
WHERE isDeleted = 0
  AND LOWER(TRIM(Kullanici_Adi)) <> 'root'
ORDER BY Kullanici_Adi;";

        await using var command = new MySqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        while (await reader.ReadAsync(cancellationToken))
        {
            var username = reader.GetString("Kullanici_Adi");
            result.Add(new ManagedUserSummary(
                reader.GetString("Local_Kullanici_UUID"),
                username,
                reader.GetString("Kullanici_Rol"),
                reader.GetBoolean("IsRoot"),
                reader.GetBoolean("isDeleted")));
        }

        return result;
    }

    /// <summary>
    /// Returns null when the id is unknown, deleted, or belongs to the account named root, because
    /// LoadUserAsync filters those rows out.
    /// </summary>
    public async Task<ManagedUserDetail?> GetUserDetailAsync(string userId, CancellationToken cancellationToken)
    {
        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        var user = await LoadUserAsync(connection, userId, cancellationToken);
        if (user is null)
        {
            return null;
        }

        await EnsurePermissionsAsync(connection, user, cancellationToken);
        var stored = await LoadPermissionsAsync(connection, user.UserId, cancellationToken);
        var assignments = BuildAssignments(user, stored);

        // The deleted flag is passed as false because LoadUserAsync only returns rows with
        // isDeleted = 0.
        return new ManagedUserDetail(user.UserId, user.Username, user.Role, user.IsRoot, false, assignments);
    }

    /// <summary>
    /// Creates a user and its full permission set in one transaction. request.IsRoot is honoured
    /// only when canManageRootOverrides is true; otherwise the new user is not root. A username,
    /// role or password that is blank after trimming throws before any connection opens.
    /// </summary>
    public async Task<ManagedUserDetail> CreateUserAsync(UpdateManagedUserRequest request, bool canManageRootOverrides, CancellationToken cancellationToken)
    {
        var username = (request.Kullanici_Adi ?? string.Empty).Trim();
        var role = (request.Kullanici_Rol ?? string.Empty).Trim();
        var password = (request.Yeni_Parola ?? string.Empty).Trim();
        var isRoot = canManageRootOverrides && (request.IsRoot ?? false);
        // Normalizing happens before validation: unknown resource keys are dropped, and a later
        // duplicate key overwrites an earlier one.
        var permissionsByKey = NormalizePermissionPayload(request.Permissions);

        if (string.IsNullOrWhiteSpace(username))
        {
            throw new InvalidOperationException("Kullanici adi bos olamaz.");
        }

        if (string.IsNullOrWhiteSpace(role))
        {
            throw new InvalidOperationException("Rol etiketi bos olamaz.");
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            throw new InvalidOperationException("Yeni kullanici icin parola zorunludur.");
        }

        // The id is generated here so the same value feeds the user row, the permission rows and
        // the final reload.
        var userId = Guid.NewGuid().ToString();

        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        // The uniqueness check runs inside the transaction and compares trimmed, lower-cased
        // names, so "Ali " and "ali" collide. The rollback is issued before the throw.
        if (await UsernameExistsAsync(connection, username, cancellationToken, transaction))
        {
            await transaction.RollbackAsync(cancellationToken);
            throw new InvalidOperationException("Bu kullanici adi zaten kullaniliyor.");
        }

        const string insertSql = @"INSERT INTO local_kullanici (
    Local_Kullanici_UUID,
    Kullanici_Adi,
    Parola,
    Kullanici_Rol,
    IsRoot,
    atTime,
    isDeleted)
VALUES (@userId, @username, @password, @role, @isRoot, NOW(), 0);";

        await using var insertCommand = new MySqlCommand(insertSql, connection, transaction);
        insertCommand.Parameters.AddWithValue("@userId", userId);
        insertCommand.Parameters.AddWithValue("@username", username);
        // Only the hash is stored, and the trimmed value is what gets hashed, so surrounding
        // spaces are not part of the password.
        insertCommand.Parameters.AddWithValue("@password", PasswordHasher.Hash(password));
        insertCommand.Parameters.AddWithValue("@role", role);
        insertCommand.Parameters.AddWithValue("@isRoot", isRoot);
        await insertCommand.ExecuteNonQueryAsync(cancellationToken);

        // With useRoleDefaultsWhenMissing true, catalog entries absent from the payload get role
        // defaults. An empty payload therefore writes the same grants EnsurePermissionsAsync would
        // seed, since both call BuildDefaultGrant with the same name and role.
        await UpsertPermissionsAsync(connection, transaction, userId, username, role, permissionsByKey, useRoleDefaultsWhenMissing: true, cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        // The reload runs after commit on a separate connection, so the returned detail reflects
        // what is stored, including the upserted grants.
        return await GetUserDetailAsync(userId, cancellationToken)
               ?? throw new InvalidOperationException("Olusturulan kullanici tekrar yuklenemedi.");
    }

    /// <summary>
    /// Applies a partial update. A null name or role keeps the stored value, and a blank new
    /// password keeps the stored hash. IsRoot changes only when canManageRootOverrides is true and
    /// the request sets it. Returns null if LoadUserAsync finds no eligible user.
    /// </summary>
    public async Task<ManagedUserDetail?> UpdateUserAsync(string userId, UpdateManagedUserRequest request, bool canManageRootOverrides, CancellationToken cancellationToken)
    {
        var permissionsByKey = NormalizePermissionPayload(request.Permissions);

        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        // The user is read with the transaction attached, so this read runs in the same unit of
        // work as the update that follows.
        var user = await LoadUserAsync(connection, userId, cancellationToken, transaction);
        if (user is null)
        {
            await transaction.RollbackAsync(cancellationToken);
            return null;
        }

        // Example: Kullanici_Adi = null keeps user.Username, " ali " becomes "ali", and "   "
        // trims to empty and throws below.
        var nextUsername = (request.Kullanici_Adi ?? user.Username).Trim();
        var nextRole = (request.Kullanici_Rol ?? user.Role).Trim();
        // Without the override right, the stored flag stands whatever request.IsRoot says. With
        // it, a null request value still keeps the stored flag.
        var nextIsRoot = !canManageRootOverrides ? user.IsRoot : request.IsRoot ?? user.IsRoot;

        if (string.IsNullOrWhiteSpace(nextUsername))
        {
            throw new InvalidOperationException("Kullanici adi bos olamaz.");
        }

        if (string.IsNullOrWhiteSpace(nextRole))
        {
            throw new InvalidOperationException("Rol etiketi bos olamaz.");
        }

        if (user.IsRoot && string.Equals(user.Username, "root", StringComparison.OrdinalIgnoreCase))
        {
            nextIsRoot = true;
        }

        if (user.IsRoot &&
            string.Equals(user.Username, "root", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(user.Username, nextUsername, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("root kullanicisinin adi degistirilemez.");
        }

        // excludeUserId lets the user keep its own name, including a change of case or spacing
        // only, while names held by other rows are still blocked.
        if (await UsernameExistsAsync(connection, nextUsername, cancellationToken, transaction, userId))
        {
            await transaction.RollbackAsync(cancellationToken);
            throw new InvalidOperationException("Bu kullanici adi zaten kullaniliyor.");
        }

        // The CASE keeps the existing Parola when @password is NULL or empty, which is why the C#
        // side sends DBNull to mean no change. atTime is refreshed on every update.
        const string updateSql = @"UPDATE local_kullanici
SET Kullanici_Adi = @username,
    Kullanici_Rol = @role,
    IsRoot = @isRoot,
    Parola = CASE
        WHEN @password IS NULL OR @password = '' THEN Parola
        ELSE @password
    END,
    atTime = NOW()
WHERE Local_Kullanici_UUID = @userId;";

        await using var updateCommand = new MySqlCommand(updateSql, connection, transaction);
        updateCommand.Parameters.AddWithValue("@username", nextUsername);
        updateCommand.Parameters.AddWithValue("@role", nextRole);
        updateCommand.Parameters.AddWithValue("@isRoot", nextIsRoot);
        // A whitespace-only new password counts as absent. Any other value is trimmed before
        // hashing.
        updateCommand.Parameters.AddWithValue("@password", string.IsNullOrWhiteSpace(request.Yeni_Parola) ? DBNull.Value : PasswordHasher.Hash(request.Yeni_Parola.Trim()));
        updateCommand.Parameters.AddWithValue("@userId", userId);
        await updateCommand.ExecuteNonQueryAsync(cancellationToken);

        // With useRoleDefaultsWhenMissing false, each catalog entry missing from the payload is
        // written as PermissionCatalog.None. An update with a null or empty permission list
        // therefore overwrites all of the user's rows with that grant.
        await UpsertPermissionsAsync(connection, transaction, userId, nextUsername, nextRole, permissionsByKey, useRoleDefaultsWhenMissing: false, cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        return await GetUserDetailAsync(userId, cancellationToken);
    }

    /// <summary>
    /// Turns client grants into a case-insensitive map keyed by resource. A null payload gives an
    /// empty map, and entries rejected by PermissionCatalog.Exists are skipped. For repeated keys
    /// the last item wins: [{A, read}, {a, delete}] leaves one entry under "A" holding the second
    /// item's flags.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, PermissionGrant> NormalizePermissionPayload(IEnumerable<PermissionGrantInput>? payload)
    {
        var dict = new System.Collections.Generic.Dictionary<string, PermissionGrant>(StringComparer.OrdinalIgnoreCase);
        if (payload is null)
        {
            return dict;
        }

        foreach (var item in payload)
        {
            if (!PermissionCatalog.Exists(item.ResourceKey))
            {
                continue;
            }

            dict[item.ResourceKey] = new PermissionGrant(
                item.ResourceKey,
                item.CanRead,
                item.CanCreate,
                item.CanUpdate,
                item.CanDelete);
        }

        return dict;
    }

    /// <summary>
    /// Pairs the per-resource assignments with the user's identity and the full catalog, so a
    /// caller gets definitions and grants together.
    /// </summary>
    private static CurrentUserPermissions BuildCurrentUserPermissions(
        AuthenticatedUserInfo user,
        IReadOnlyDictionary<string, PermissionGrant> stored)
    {
        var assignments = BuildAssignments(user, stored);
        return new CurrentUserPermissions(user.UserId, user.Username, user.Role, user.IsRoot, PermissionCatalog.All, assignments);
    }

    /// <summary>
    /// Produces one assignment per catalog entry, in ascending Order. Root users get
    /// PermissionCatalog.Full for each entry whatever is stored; others take the stored row or, if
    /// it is absent, the computed default. Stored rows for keys outside the catalog never appear in
    /// the output.
    /// </summary>
    private static List<PermissionAssignment> BuildAssignments(
        AuthenticatedUserInfo user,
        IReadOnlyDictionary<string, PermissionGrant> stored)
    {
        var result = new List<PermissionAssignment>(PermissionCatalog.All.Count);
        foreach (var definition in PermissionCatalog.All.OrderBy(static item => item.Order))
        {
            var grant = user.IsRoot
                ? PermissionCatalog.Full(definition.ResourceKey)
                : stored.TryGetValue(definition.ResourceKey, out var value)
                    ? value
                    : PermissionCatalog.BuildDefaultGrant(user.Username, user.Role, definition.ResourceKey);

            result.Add(new PermissionAssignment(
                definition.ResourceKey,
                definition.Title,
                definition.Group,
                definition.Description,
                definition.Order,
                definition.IsTab,
                grant.CanRead,
                grant.CanCreate,
                grant.CanUpdate,
                grant.CanDelete));
        }

        return result;
    }

    /// <summary>
    /// Builds the user from the name identifier, name and role claims. Root is set only when the
    /// custom root claim equals exactly "1" under ordinal comparison, so "true" or " 1" do not
    /// count. A missing id or name throws, while a missing role becomes an empty string.
    /// </summary>
    private static AuthenticatedUserInfo ResolveUser(ClaimsPrincipal principal)
    {
        var userId = principal.FindFirstValue(ClaimTypes.NameIdentifier) ?? string.Empty;
        var username = principal.FindFirstValue(ClaimTypes.Name) ?? string.Empty;
        var role = principal.FindFirstValue(ClaimTypes.Role) ?? string.Empty;
        var isRoot = string.Equals(principal.FindFirstValue("selmetra/is_root"), "1", StringComparison.Ordinal);

        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(username))
        {
            throw new InvalidOperationException("Yetkili kullanici bilgisi bulunamadi.");
        }

        return new AuthenticatedUserInfo(userId, username, role, isRoot);
    }

    /// <summary>
    /// Seeds default rows for catalog entries the user has no row for, after reading the existing
    /// keys case-insensitively. Existing rows are never altered, so a row explicitly set to deny
    /// stays denied. Example: with five catalog entries and three stored keys, two INSERTs run, one
    /// per missing entry.
    /// </summary>
    private static async Task EnsurePermissionsAsync(MySqlConnection connection, AuthenticatedUserInfo user, CancellationToken cancellationToken, MySqlTransaction? transaction = null)
    {
        const string sql = @"SELECT Kaynak_Kodu
FROM local_kullanici_yetki
WHERE Local_Kullanici_UUID = @userId;";

        var existingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The reader is disposed at the end of this block, before any inserts, because the
        // connection cannot run another command while a reader is open on it.
        await using (var command = new MySqlCommand(sql, connection, transaction))
        {
            command.Parameters.AddWithValue("@userId", user.UserId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                existingKeys.Add(reader.GetString("Kaynak_Kodu"));
            }
        }

        var missing = PermissionCatalog.All.Where(definition => !existingKeys.Contains(definition.ResourceKey)).ToList();
        if (missing.Count == 0)
        {
            return;
        }

        foreach (var definition in missing)
        {
            var grant = PermissionCatalog.BuildDefaultGrant(user.Username, user.Role, definition.ResourceKey);
            const string insertSql = @"INSERT INTO local_kullanici_yetki (
    Local_Kullanici_UUID,
    Kaynak_Kodu,
    Okuma,
    Olusturma,
    Guncelleme,
    Silme,
    atTime)
VALUES (@userId, @resourceKey, @read, @create, @update, @delete, NOW());";

            await using var command = new MySqlCommand(insertSql, connection, transaction);
            command.Parameters.AddWithValue("@userId", user.UserId);
            command.Parameters.AddWithValue("@resourceKey", definition.ResourceKey);
            command.Parameters.AddWithValue("@read", grant.CanRead);
            command.Parameters.AddWithValue("@create", grant.CanCreate);
            command.Parameters.AddWithValue("@update", grant.CanUpdate);
            command.Parameters.AddWithValue("@delete", grant.CanDelete);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Returns null for an unknown id, a deleted row, or a row whose trimmed, lower-cased name is
    /// root, so every caller treats that account as not found.
    /// </summary>
    private static async Task<AuthenticatedUserInfo?> LoadUserAsync(MySqlConnection connection, string userId, CancellationToken cancellationToken, MySqlTransaction? transaction = null)
    {
        const string sql = @"SELECT Local_Kullanici_UUID, Kullanici_Adi, Kullanici_Rol, IsRoot
FROM local_kullanici
WHERE Local_Kullanici_UUID = @userId AND isDeleted = 0 AND LOWER(TRIM(Kullanici_Adi)) <> 'root'
LIMIT 1;";

        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@userId", userId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        var username = reader.GetString("Kullanici_Adi");
        return new AuthenticatedUserInfo(
            reader.GetString("Local_Kullanici_UUID"),
            username,
            reader.GetString("Kullanici_Rol"),
            reader.GetBoolean("IsRoot"));
    }

    /// <summary>
    /// Reads all of the user's stored rows into a case-insensitive map. A later row whose key
    /// differs only in case replaces the earlier one.
    /// </summary>
    private static async Task<Dictionary<string, PermissionGrant>> LoadPermissionsAsync(MySqlConnection connection, string userId, CancellationToken cancellationToken)
    {
        var permissions = new Dictionary<string, PermissionGrant>(StringComparer.OrdinalIgnoreCase);
        const string sql = @"SELECT Kaynak_Kodu, Okuma, Olusturma, Guncelleme, Silme
FROM local_kullanici_yetki
WHERE Local_Kullanici_UUID = @userId;";

        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@userId", userId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        while (await reader.ReadAsync(cancellationToken))
        {
            var key = reader.GetString("Kaynak_Kodu");
            permissions[key] = new PermissionGrant(
                key,
                reader.GetBoolean("Okuma"),
                reader.GetBoolean("Olusturma"),
                reader.GetBoolean("Guncelleme"),
                reader.GetBoolean("Silme"));
        }

        return permissions;
    }

    /// <summary>
    /// Looks for any row, deleted or not, whose trimmed, lower-cased name matches, optionally
    /// ignoring one user id. Example: with excludeUserId "u1", u1's own row named Ali does not
    /// count, but a deleted row for u2 named " ali" does.
    /// </summary>
    private static async Task<bool> UsernameExistsAsync(MySqlConnection connection, string username, CancellationToken cancellationToken, MySqlTransaction? transaction = null, string? excludeUserId = null)
    {
        const string sql = @"SELECT 1
FROM local_kullanici
WHERE LOWER(TRIM(Kullanici_Adi)) = LOWER(TRIM(@username))
  AND (@excludeUserId IS NULL OR Local_Kullanici_UUID <> @excludeUserId)
LIMIT 1;";

        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@username", username);
        // A blank exclude id is sent as NULL, so the SQL's IS NULL branch turns the exclusion off.
        command.Parameters.AddWithValue("@excludeUserId", string.IsNullOrWhiteSpace(excludeUserId) ? DBNull.Value : excludeUserId);
        var result = await command.ExecuteScalarAsync(cancellationToken);
        // ExecuteScalarAsync yields null when no row matches. DBNull is treated as no match as
        // well.
        return result is not null and not DBNull;
    }

    /// <summary>
    /// Writes one row per catalog entry inside the caller's transaction. It inserts, or when the
    /// insert hits a duplicate key it overwrites the four flags and atTime. Each entry's grant is
    /// the payload value if present, else the role default when useRoleDefaultsWhenMissing is true,
    /// else PermissionCatalog.None.
    /// </summary>
    private static async Task UpsertPermissionsAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        string userId,
        string username,
        string role,
        IReadOnlyDictionary<string, PermissionGrant> permissionsByKey,
        bool useRoleDefaultsWhenMissing,
        CancellationToken cancellationToken)
    {
        foreach (var definition in PermissionCatalog.All)
        {
            var grant = permissionsByKey.TryGetValue(definition.ResourceKey, out var provided)
                ? provided
                : useRoleDefaultsWhenMissing
                    ? PermissionCatalog.BuildDefaultGrant(username, role, definition.ResourceKey)
                    : PermissionCatalog.None(definition.ResourceKey);

            const string upsertSql = @"INSERT INTO local_kullanici_yetki (
    Local_Kullanici_UUID,
    Kaynak_Kodu,
    Okuma,
    Olusturma,
    Guncelleme,
    Silme,
    atTime)
VALUES (@userId, @resourceKey, @read, @create, @update, @delete, NOW())
ON DUPLICATE KEY UPDATE
    Okuma = VALUES(Okuma),
    Olusturma = VALUES(Olusturma),
    Guncelleme = VALUES(Guncelleme),
    Silme = VALUES(Silme),
    atTime = VALUES(atTime);";

            await using var upsertCommand = new MySqlCommand(upsertSql, connection, transaction);
            upsertCommand.Parameters.AddWithValue("@userId", userId);
            upsertCommand.Parameters.AddWithValue("@resourceKey", definition.ResourceKey);
            upsertCommand.Parameters.AddWithValue("@read", grant.CanRead);
            upsertCommand.Parameters.AddWithValue("@create", grant.CanCreate);
            upsertCommand.Parameters.AddWithValue("@update", grant.CanUpdate);
            upsertCommand.Parameters.AddWithValue("@delete", grant.CanDelete);
            await upsertCommand.ExecuteNonQueryAsync(cancellationToken);
        }
    }
}
