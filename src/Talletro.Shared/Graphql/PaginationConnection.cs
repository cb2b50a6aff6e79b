/*
 * Deserialization target for a connection's nodes list; GetItems returns that list itself.
 */
namespace Talletro.Shared.Graphql;

public class PaginationConnection<T>
{
    public List<T> Nodes { get; set; } = new();

    public IEnumerable<T> GetItems() => Nodes;
}
