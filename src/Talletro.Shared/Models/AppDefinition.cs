/*
 * Model of an app entry keyed by AppId, the property that delete mutations send, with a used flag
 * and a sort order.
 */
using System.ComponentModel.DataAnnotations;

namespace Talletro.Shared.Models;

public class AppDefinition : ModelBase
{
    [Display(Name = "앱 아이디")]
    [Key]
    public string AppId { get => Get<string>(); set => Set(value); }

    [Display(Name = "사용 여부")]
    public bool Used { get => Get<bool>(); set => Set(value); }

    [Display(Name = "정렬 순서")]
    public int SortOrder { get => Get<int>(); set => Set(value); }
}
