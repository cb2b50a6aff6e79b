/*
 * Represents one claim type and value attached to a user, keyed by an integer Id. UpdateUserClaims
 * deletes claims by that Id and sends only UserId, ClaimType and ClaimValue.
 */
using System.ComponentModel.DataAnnotations;
using Talletro.Shared.Models;
namespace Talletro.Identity.Client.Models;
public class UserClaim : ModelBase
{
    [Display(Name = "클레임 아이디")]
    [Key]
    public int Id { get => Get<int>(); set => Set(value); }

    [Display(Name = "사용자 아이디")]
    public string UserId { get => Get<string>(); set => Set(value); }

    [Display(Name = "클레임 유형")]
    public string ClaimType { get => Get<string>(); set => Set(value); }

    [Display(Name = "클레임 값")]
    public string ClaimValue { get => Get<string>(); set => Set(value); }
    public User User { get => Get<User>(); set => Set(value); }
}
