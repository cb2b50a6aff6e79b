/*
 * Model keyed by RoleId, AppId and PageId together, so deletes send all three; IsAllowed is a
 * nullable flag.
 */
using System.ComponentModel.DataAnnotations;

namespace Talletro.Shared.Models;

public class RolePage : ModelBase
{
    [Display(Name = "역할 아이디")]
    [Key]
    public string RoleId { get => Get<string>(); set => Set(value); }

    [Display(Name = "앱 아이디")]
    [Key]
    public string AppId { get => Get<string>(); set => Set(value); }

    [Display(Name = "페이지 아이디")]
    [Key]
    public string PageId { get => Get<string>(); set => Set(value); }

    [Display(Name = "허용 여부")]
    public bool? IsAllowed { get => Get<bool?>(); set => Set(value); }

    /// <summary>
    /// Page is not scalar, so default list queries and update mutations leave it out.
    /// </summary>
    public Page Page { get => Get<Page>(); set => Set(value); }
}
