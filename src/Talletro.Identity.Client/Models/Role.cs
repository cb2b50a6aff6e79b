/*
 * Defines role and role-claim models whose properties all read and write through ModelBase's Get
 * and Set, with keys and display labels given by data annotations. A Role holds its claims in
 * RoleClaims, and each RoleClaim links back to its role through both RoleId and the Role
 * reference.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Talletro.Shared.Models;
using System.Security.Claims;

namespace Talletro.Identity.Client.Models
{
    public class Role : ModelBase
    {
        [Key]
        [Display(Name = "역할 아이디")]
        public string Id { get => Get<string>(); set => Set(value); }

        [Display(Name = "역할 명")]
        public string Name { get => Get<string>(); set => Set(value); }

        [Display(Name = "설명")]
        public string Description { get => Get<string>(); set => Set(value); }

        /// <summary>
        /// Child claims of this role; each claim carries the link back as RoleId and Role.
        /// </summary>
        public ModelCollection<RoleClaim> RoleClaims { get => Get<ModelCollection<RoleClaim>>(); set => Set(value); }
    }

    public class RoleClaim : ModelBase
    {
        [Key]
        [Display(Name = "아이디")]
        public int Id { get => Get<int>(); set => Set(value); }

        [Display(Name = "역할 아이디")]
        public string RoleId { get => Get<string>(); set => Set(value); }

        [Display(Name = "클레임 유형")]
        public string ClaimType { get => Get<string>(); set => Set(value); }

        [Display(Name = "클레임 값")]
        public string ClaimValue { get => Get<string>(); set => Set(value); }

        [Display(Name = "설명")]
        public string Description { get => Get<string>(); set => Set(value); }

        [Display(Name = "클레임 그룹")]
        public string Group { get => Get<string>(); set => Set(value); }

        public Role Role { get => Get<Role>(); set => Set(value); }
    }
}
