/*
 * Data shapes for user permissions: per-resource grants with four action flags, a signed-in user's
 * view pairing definitions with grants, summaries and details of managed users, and the settable
 * classes an update request is bound into.
 */
using MySqlConnector;

namespace RenmeVia.Services;

/// <summary>
/// One resource's grant together with its display data; the four Can flags are independent
/// booleans, so any mix of them can be held.
/// </summary>
public sealed record PermissionAssignment(
    string ResourceKey,
    string Title,
    string Group,
    string Description,
    int Order,
    bool IsTab,
    bool CanRead,
    bool CanCreate,
    bool CanUpdate,
    bool CanDelete);

public sealed record CurrentUserPermissions(
    string UserId,
    string Username,
    string Role,
    bool IsRoot,
    IReadOnlyList<PermissionDefinition> Definitions,
    IReadOnlyList<PermissionAssignment> Permissions);

public sealed record ManagedUserSummary(
    string UserId,
    string Username,
    string Role,
    bool IsRoot,
    bool IsDeleted);

public sealed record ManagedUserDetail(
    string UserId,
    string Username,
    string Role,
    bool IsRoot,
    bool IsDeleted,
    IReadOnlyList<PermissionAssignment> Permissions);

public sealed class UpdateManagedUserRequest
{
    public string? Kullanici_Adi { get; set; }
    public string? Kullanici_Rol { get; set; }
    public string? Yeni_Parola { get; set; }
    public bool? IsRoot { get; set; }
    public List<PermissionGrantInput>? Permissions { get; set; }
}

public sealed class PermissionGrantInput
{
    /// <summary>
    /// Starts as an empty string with every flag false, so an entry built without values carries no
    /// granted action.
    /// </summary>
    public string ResourceKey { get; set; } = string.Empty;
    public bool CanRead { get; set; }
    public bool CanCreate { get; set; }
    public bool CanUpdate { get; set; }
    public bool CanDelete { get; set; }
}

internal sealed record AuthenticatedUserInfo(
    string UserId,
    string Username,
    string Role,
    bool IsRoot);
