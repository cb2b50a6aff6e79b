/*
 * Collects batches of models to delete or update and turns them into one GraphQL mutation with one
 * variable per batch. Each batch records a field named from the action and the pluralized type
 * name, the input list type, and the items as dictionaries of camel-cased property values. ToQuery
 * and GetVariables number the batches the same way, so both must come from the same bag.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Talletro.Shared.Extensions;
using Talletro.Shared.Models;

namespace Talletro.Client;

public class GraphQLMutationBag
{
    readonly List<(string Field, string InputType, List<Dictionary<string, object?>> Items)> _Mutations = new();

    public GraphQLMutationBag DeleteItems<T>(IEnumerable<T> items) where T : ModelBase
        => Add("delete", items, p => p.IsDefined(typeof(KeyAttribute)));

    public GraphQLMutationBag UpdateItems<T>(IEnumerable<T> items, bool useTraceDataChanges = true) where T : ModelBase
        => Add("update", useTraceDataChanges ? items.Where(i => (i.ModelState & (ModelState.Added | ModelState.Modified)) != 0) : items,
            TalletroGraphQLPaginationContext.IsScalar);

    GraphQLMutationBag Add<T>(string action, IEnumerable<T> items, Func<PropertyInfo, bool> isField)
    {
        var properties = typeof(T).GetProperties().Where(isField).ToArray();
        // For example, updating RolePage items gives the field updateRolePages with type
        // [RolePageInput].
        _Mutations.Add(($"{action}{typeof(T).Name.ToPluralize()}", $"[{typeof(T).Name}Input]",
            items.Select(i => properties.ToDictionary(p => p.Name.ToCamelCase(), p => p.GetValue(i))).ToList()));
        return this;
    }

    internal string ToQuery()
        => $"mutation saveItems({string.Join(",", _Mutations.Select((m, i) => $"$v{i}:{m.InputType}"))})"
        + $"{{{string.Join(" ", _Mutations.Select((m, i) => $"{m.Field}(items:$v{i})"))}}}";

    internal Dictionary<string, object> GetVariables() => _Mutations.Select((m, i) => (m.Items, i)).ToDictionary(m => $"v{m.i}", m => (object)m.Items);
}
