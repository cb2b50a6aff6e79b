/*
 * Wraps Humanizer; for example, RolePage pluralizes to RolePages and camel-cases to rolePage.
 */
using Humanizer;

namespace Talletro.Shared.Extensions;

public static class StringExtensions
{
    public static string ToPluralize(this string value) => value.Pluralize();

    public static string ToCamelCase(this string value) => value.Camelize();
}
