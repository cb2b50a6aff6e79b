/*
 * Model keyed by AppId and PageId together, so delete mutations send both. ParentPageId and the
 * nested ParentPage refer to another page.
 */
using System.ComponentModel.DataAnnotations;

namespace Talletro.Shared.Models;

public class Page : ModelBase
{
    [Display(Name = "앱 아이디")]
    [Key]
    public string AppId { get => Get<string>(); set => Set(value); }

    [Display(Name = "페이지 아이디")]
    [Key]
    public string PageId { get => Get<string>(); set => Set(value); }

    [Display(Name = "상위 페이지 아이디")]
    public string? ParentPageId { get => Get<string?>(); set => Set(value); }

    [Display(Name = "페이지 명")]
    public string PageName { get => Get<string>(); set => Set(value); }

    [Display(Name = "폴더 여부")]
    public bool IsFolder { get => Get<bool>(); set => Set(value); }

    [Display(Name = "아이콘")]
    public string? Glyph { get => Get<string?>(); set => Set(value); }

    [Display(Name = "웹 아이콘")]
    public string? WebIcon { get => Get<string?>(); set => Set(value); }

    [Display(Name = "정렬 순서")]
    public int SortOrder { get => Get<int>(); set => Set(value); }

    [Display(Name = "사용 여부")]
    public bool Used { get => Get<bool>(); set => Set(value); }

    [Display(Name = "공개 여부")]
    public bool IsPublic { get => Get<bool>(); set => Set(value); }

    /// <summary>
    /// ParentPage is not scalar, so default list queries and update mutations leave it out. It is
    /// fetched only when a SetSelect selector names it.
    /// </summary>
    public Page? ParentPage { get => Get<Page?>(); set => Set(value); }
}
