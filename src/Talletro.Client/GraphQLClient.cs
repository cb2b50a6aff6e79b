/*
 * Wraps an IGraphQLClient so that a query or mutation returns the response data as a JObject, or
 * throws with all error messages joined by newlines. GetItems<T> starts a query builder bound to
 * this client. GetItems with several builders sends them as one query whose root fields are the
 * builders' fields, and returns a result that gives each builder its part back.
 */
using GraphQL;
using GraphQL.Client.Abstractions;
using Newtonsoft.Json.Linq;
using Talletro.Shared.Models;

namespace Talletro.Client;

public class GraphQLClient
{
    public IGraphQLClient? Client { get; set; }

    public async Task<JObject> SendQueryAsync(string query, object? variables = null, string? operationName = null)
        => GetData(await Client!.SendQueryAsync(new GraphQLRequest { Query = query, Variables = variables, OperationName = operationName }));

    public async Task<JObject> SendMutationAsync(string query, object? variables = null, string? operationName = null)
        => GetData(await Client!.SendMutationAsync(new GraphQLRequest { Query = query, Variables = variables, OperationName = operationName }));

    public TalletroGraphQLPaginationContext<T> GetItems<T>() where T : ModelBase => new() { GraphQLClient = this };

    public async Task<TalletroGraphQLPaginationResult> GetItems(params TalletroGraphQLPaginationContext[] contexts)
        => new(contexts, await SendQueryAsync($"{{{string.Join(" ", contexts.Select(c => c.ToQuery()))}}}"));

    public Task<JObject> SaveItems(GraphQLMutationBag mutationBag) => SendMutationAsync(mutationBag.ToQuery(), mutationBag.GetVariables());

    static JObject GetData(GraphQLResponse response) => response.Errors?.Length > 0
        ? throw new InvalidOperationException(string.Join(Environment.NewLine, response.Errors.Select(e => e.Message)))
        : response.Data ?? new JObject();
}
