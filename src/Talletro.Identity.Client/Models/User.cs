/*
 * Holds one identity user account as a ModelBase whose properties all go through Get and Set, with
 * Korean display labels, a key and e-mail validation. GetCurrentUser fills part of it, and
 * UpdateUsers reads it together with its ModelState to build register and update requests.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Dynamic;
using System.Security.Claims;
using Talletro.Shared.Models;
namespace Talletro.Identity.Client.Models;
public class User : ModelBase
{
    [Display(Name = "고유 아이디")]
    [Key]
    public string Id { get => Get<string>(); set => Set(value); }

    [Display(Name = "아이디")]
    public string UserName { get => Get<string>(); set => Set(value); }

    [Display(Name = "이메일")]
    [EmailAddress]
    public string Email { get => Get<string>(); set => Set(value); }

    [Display(Name = "이메일 확인 여부")]
    public bool EmailConfirmed { get => Get<bool>(); set => Set(value); }

    [Display(Name = "전화번호")]
    public string PhoneNumber { get => Get<string>(); set => Set(value); }

    [Display(Name = "사용자 명")]
    public string NickName { get => Get<string>(); set => Set(value); }

    [Display(Name = "삭제 여부")]
    public bool IsDeleted { get => Get<bool>(); set => Set(value); }

    [Display(Name = "삭제 일시")]
    [ReadOnly(true)]
    public DateTime? DeletedOn { get => Get<DateTime?>(); set => Set(value); }

    [Display(Name = "활성화 여부")]
    public bool IsActive { get => Get<bool>(); set => Set(value); }

    [Display(Name = "동시 접속자 수")]
    public int? RefreshTokenPool { get => Get<int?>(); set => Set(value); }

    [Display(Name = "재생성 토큰 만료(분)")]
    public int? RefreshTokenExpiryMinutes { get => Get<int?>(); set => Set(value); }
    /// <summary>
    /// GetCurrentUser does not request this collection and UpdateUsers does not read it; claims are
    /// saved through UpdateUserClaims.
    /// </summary>
    public ModelCollection<UserClaim> UserClaims { get => Get<ModelCollection<UserClaim>>(); set => Set(value); }
}
