/*
 * Links a user to a role through UserId and RoleId, both marked [Key]. UpdateUserRoles sends only
 * that pair, never the User or Role properties.
 */
using System.ComponentModel.DataAnnotations;
using Talletro.Shared.Models;

namespace Talletro.Identity.Client.Models;
public class UserRole : ModelBase
{
    [Display(Name = "사용자 아이디")]
    [Key]
    public string UserId { get => Get<string>(); set => Set(value); }

    [Display(Name = "역할 아이디")]
    [Key]
    public string RoleId { get => Get<string>(); set => Set(value); }
    
    public User User { get => Get<User>(); set => Set(value); }
    public Role Role { get => Get<Role>(); set => Set(value); }
}
