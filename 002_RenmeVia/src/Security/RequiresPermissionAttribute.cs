using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using RenmeVia.Services;

namespace RenmeVia.Security;

/// <summary>
/// Lets the request through only when PermissionService grants the resource and action to the caller.
/// PermissionAction.Auto takes the action from the HTTP verb. An attribute on the action replaces
/// the one on its controller.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class RequiresPermissionAttribute : Attribute, IAsyncAuthorizationFilter
{
    public RequiresPermissionAttribute(string resourceKey, PermissionAction action = PermissionAction.Auto)
    {
        ResourceKey = resourceKey;
        Action = action;
    }

    public string ResourceKey { get; }
    public PermissionAction Action { get; }

    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        var effective = context.ActionDescriptor.EndpointMetadata.OfType<RequiresPermissionAttribute>().LastOrDefault();
        if (effective is not null && !ReferenceEquals(effective, this))
        {
            return;
        }

        var user = context.HttpContext.User;
        if (user.Identity?.IsAuthenticated != true)
        {
            context.Result = new ChallengeResult();
            return;
        }

        var action = Action == PermissionAction.Auto ? FromMethod(context.HttpContext.Request.Method) : Action;
        var permissions = context.HttpContext.RequestServices.GetRequiredService<PermissionService>();
        if (!await permissions.HasPermissionAsync(user, ResourceKey, action, context.HttpContext.RequestAborted))
        {
            context.Result = new ForbidResult();
        }
    }

    private static PermissionAction FromMethod(string method) => method.ToUpperInvariant() switch
    {
        "POST" => PermissionAction.Create,
        "PUT" or "PATCH" => PermissionAction.Update,
        "DELETE" => PermissionAction.Delete,
        _ => PermissionAction.Read
    };
}
