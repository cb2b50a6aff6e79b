/*
 * Describes an external login linked to a user. UserId and LoginProvider are both marked [Key],
 * alongside the provider's key and display name.
 */
using System.ComponentModel.DataAnnotations;
using Talletro.Shared.Models;
namespace Talletro.Identity.Client.Models;
public class UserLogin : ModelBase
{
    [Display(Name = "사용자 아이디")]
    [Key]
    public string UserId { get => Get<string>(); set => Set(value); }

    [Display(Name = "로그인 제공자")]
    [Key]
    public string LoginProvider { get => Get<string>(); set => Set(value); }

    [Display(Name = "제공자 키")]
    public string ProviderKey { get => Get<string>(); set => Set(value); }

    [Display(Name = "제공자 출력 명")]
    public string ProviderDisplayName { get => Get<string>(); set => Set(value); }
}
