/*
 * Stores one named token value for a user and login provider. UserId, LoginProvider and Name are
 * all marked [Key], and Value is the only other property.
 */
using System.ComponentModel.DataAnnotations;
using Talletro.Shared.Models;

namespace Talletro.Identity.Client.Models;
public class UserToken : ModelBase
{
    [Display(Name = "사용자 아이디")]
    [Key]
    public string UserId { get => Get<string>(); set => Set(value); }

    [Display(Name = "로그인 제공자")]
    [Key]
    public string LoginProvider { get => Get<string>(); set => Set(value); }

    [Display(Name = "이름")]
    [Key]
    public string Name { get => Get<string>(); set => Set(value); }

    [Display(Name = "값")]
    public string Value { get => Get<string>(); set => Set(value); }
}
