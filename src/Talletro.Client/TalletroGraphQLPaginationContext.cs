/*
 * Builds the text of a paged GraphQL list query for one model type and reads the matching rows
 * back. A context starts from the camel-cased plural of the type and its scalar properties.
 * SetName, AddVariable, Where, OrderBy and SetSelect change the name, the arguments and the
 * selected fields, and ToQuery renders name(args){nodes{fields}}. GetItems reads the nodes under
 * that name from the response data. TalletroGraphQLPaginationResult hands a combined response to
 * the context of each requested type.
 */
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talletro.Shared.Extensions;
using Talletro.Shared.Graphql;
using Talletro.Shared.Models;

namespace Talletro.Client;

public class SortInput
{
    public SortInput(string field) => Field = field;

    public string Field { get; }

    /// <summary>
    /// The sort is always ascending; for example, new SortInput("SortOrder") gives {sortOrder:ASC}.
    /// </summary>
    public override string ToString() => $"{{{Field.ToCamelCase()}:ASC}}";
}

public abstract class TalletroGraphQLPaginationContext
{
    internal abstract string ToQuery();

    internal static bool IsScalar(PropertyInfo property)
        => Type.GetTypeCode(Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType) != TypeCode.Object
        && !property.IsDefined(typeof(JsonIgnoreAttribute));

    /// <summary>
    /// JSON text serves as the GraphQL literal for strings, numbers, bools and null; for example,
    /// the string Mes becomes "Mes" with quotes.
    /// </summary>
    internal static string ToLiteral(object? value) => JsonConvert.SerializeObject(value);
}

public class TalletroGraphQLPaginationContext<T> : TalletroGraphQLPaginationContext where T : ModelBase
{
    readonly Dictionary<string, string> _Arguments = new();
    /// <summary>
    /// For example, RolePage gives rolePages and Page gives pages.
    /// </summary>
    string _Name = typeof(T).Name.ToPluralize().ToCamelCase();
    /// <summary>
    /// By default every scalar property is selected, camel-cased and separated by spaces.
    /// </summary>
    string _Fields = string.Join(" ", typeof(T).GetProperties().Where(IsScalar).Select(p => p.Name.ToCamelCase()));

    internal GraphQLClient? GraphQLClient { get; init; }

    public TalletroGraphQLPaginationContext<T> SetName(string name)
    {
        _Name = name;
        return this;
    }

    public TalletroGraphQLPaginationContext<T> AddVariable(string name, object? value)
    {
        // Stored as a literal under its name, so a later call with the same name replaces the
        // earlier value.
        _Arguments[name] = ToLiteral(value);
        return this;
    }

    public TalletroGraphQLPaginationContext<T> Where(Expression<Func<T, bool>>? predicate)
    {
        // Only a single == comparison is translated. Any other predicate, or null, leaves no where
        // argument at all.
        _Arguments.Remove("where");
        if (predicate?.Body is BinaryExpression { NodeType: ExpressionType.Equal } equal)
        {
            // The left side must be a member access, possibly wrapped in a conversion such as a
            // nullable lift; otherwise the cast throws.
            var field = (MemberExpression)(equal.Left is UnaryExpression convert ? convert.Operand : equal.Left);
            // The right side is compiled and run, so captured locals are read when Where is
            // called. For example, p => p.AppId == app with app = "Mes" gives {appId:{eq:"Mes"}}.
            var value = Expression.Lambda(equal.Right).Compile().DynamicInvoke();
            _Arguments["where"] = $"{{{field.Member.Name.ToCamelCase()}:{{eq:{ToLiteral(value)}}}}}";
        }
        return this;
    }

    public TalletroGraphQLPaginationContext<T> OrderBy(params SortInput[] sortInputs)
    {
        // Each call replaces any earlier order, and a call with no inputs renders order:[].
        _Arguments["order"] = $"[{string.Join(",", sortInputs.AsEnumerable())}]";
        return this;
    }

    public TalletroGraphQLPaginationContext<T> SetSelect(Expression<Func<T, object>> selector)
    {
        // Only a new-expression selector works; for example, p => new { p.AppId, p.PageId }
        // selects appId pageId. Any other body throws InvalidCastException.
        _Fields = string.Join(" ", ((NewExpression)selector.Body).Members!.Select(m => m.Name.ToCamelCase()));
        return this;
    }

    /// <summary>
    /// Needs a context created through GraphQLClient.GetItems&lt;T&gt;, which sets GraphQLClient.
    /// </summary>
    public async Task<ModelCollection<T>> Select() => (await GraphQLClient!.GetItems(this)).GetItems<T>();

    internal override string ToQuery()
    {
        // Without arguments the parentheses are left out, e.g. pages{nodes{appId pageId}}.
        var arguments = _Arguments.Count == 0 ? "" : $"({string.Join(",", _Arguments.Select(a => $"{a.Key}:{a.Value}"))})";
        return $"{_Name}{arguments}{{nodes{{{_Fields}}}}}";
    }

    internal ModelCollection<T> GetItems(JObject data)
        => (data[_Name]?.ToObject<PaginationConnection<T>>()?.GetItems() ?? []).ToModelCollection();
}

public class TalletroGraphQLPaginationResult
{
    readonly TalletroGraphQLPaginationContext[] _Contexts;
    readonly JObject _Data;

    public TalletroGraphQLPaginationResult(TalletroGraphQLPaginationContext[] contexts, JObject data)
    {
        _Contexts = contexts;
        _Data = data;
    }

    public ModelCollection<T> GetItems<T>() where T : ModelBase
        => _Contexts.OfType<TalletroGraphQLPaginationContext<T>>().First().GetItems(_Data);
}
