/*
 * Exposes user management over HTTP under api/Kullanici, behind authentication and the
 * RequiresPermission("users") attribute. Each action hands its work to PermissionService. The
 * write actions first load the caller's permissions and forward only their IsRoot flag with the
 * request body. A null service result becomes a 404.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenmeVia.Security;
using RenmeVia.Services;

namespace RenmeVia.Controllers;

[Authorize]
[ApiController]
[Route("api/[controller]")]
[RequiresPermission("users")]
public class KullaniciController : ControllerBase
{
    private readonly PermissionService _permissionService;

    public KullaniciController(PermissionService permissionService)
    {
        _permissionService = permissionService;
    }

    [HttpGet]
    public async Task<ActionResult<IReadOnlyList<ManagedUserSummary>>> GetAll(CancellationToken cancellationToken)
    {
        var users = await _permissionService.ListUsersAsync(cancellationToken);
        return Ok(users);
    }

    [HttpGet("{userId}")]
    public async Task<ActionResult<ManagedUserDetail>> GetById(string userId, CancellationToken cancellationToken)
    {
        var user = await _permissionService.GetUserDetailAsync(userId, cancellationToken);
        if (user is null)
        {
            return NotFound();
        }

        return Ok(user);
    }

    [HttpPost]
    public async Task<ActionResult<ManagedUserDetail>> Create(
        [FromBody] UpdateManagedUserRequest request,
        CancellationToken cancellationToken)
    {
        // The caller's permissions are resolved from the current request's User principal on every
        // call, not cached on the controller.
        var permissions = await _permissionService.GetCurrentUserPermissionsAsync(User, cancellationToken);
        var user = await _permissionService.CreateUserAsync(request, permissions.IsRoot, cancellationToken);
        // Responds with 201 Created and a Location header built from GetById's route and the new
        // UserId, e.g. api/Kullanici/{UserId}.
        return CreatedAtAction(nameof(GetById), new { userId = user.UserId }, user);
    }

    [HttpPut("{userId}")]
    public async Task<ActionResult<ManagedUserDetail>> Update(
        string userId,
        [FromBody] UpdateManagedUserRequest request,
        CancellationToken cancellationToken)
    {
        var permissions = await _permissionService.GetCurrentUserPermissionsAsync(User, cancellationToken);
        // Create and Update share UpdateManagedUserRequest as their body type. Here the route
        // userId picks which user changes.
        var user = await _permissionService.UpdateUserAsync(userId, request, permissions.IsRoot, cancellationToken);

        if (user is null)
        {
            return NotFound();
        }

        return Ok(user);
    }
}
