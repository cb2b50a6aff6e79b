/*
 * Plain classes linking users to roles and holding claims as type and value pairs. RoleId and
 * UserId default to an empty string instead of null.
 */
namespace Talletro.Identity.Models;

public class ApplicationUserRole
{
    public string UserId { get; set; } = "";
    public string RoleId { get; set; } = "";
}

public class ApplicationRoleClaim
{
    public string RoleId { get; set; } = "";
    public string? ClaimType { get; set; }
    public string? ClaimValue { get; set; }
    public string? Description { get; set; }
    public string? Group { get; set; }
}

public class ApplicationUserClaim
{
    public string UserId { get; set; } = "";
    public string? ClaimType { get; set; }
    public string? ClaimValue { get; set; }
}
