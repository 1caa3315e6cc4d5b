/*
 * Holds the root claim type and Auto plus CRUD permission actions.
 */
namespace RenmeVia.Security;

public static class AuthClaimTypes
{
    public const string IsRoot = "selmetra/is_root";
}

public enum PermissionAction
{
    Auto,

    Read,
    Create,
    Update,
    Delete
}
