/*
 * The values are flags so states can combine, and Changed matches any of Added, Modified or
 * Deleted.
 */
namespace Talletro.Shared.Models;

[Flags]
public enum ModelState
{
    Unchanged = 0,
    Added = 1,
    Modified = 2,
    Deleted = 4,
    Changed = Added | Modified | Deleted,
}
