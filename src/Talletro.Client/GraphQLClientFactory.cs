/*
 * Maps endpoint names to URIs and builds a GraphQLHttpClient for a given name. Every client it
 * builds shares the single HttpClient passed to the constructor.
 */
using GraphQL.Client.Abstractions;
using GraphQL.Client.Http;

namespace Talletro.Client;

public interface IGraphQLClientFactory
{
    IGraphQLClient CreateGraphQLClient(string name);
}

public class GraphQLClientFactory : IGraphQLClientFactory
{
    readonly IReadOnlyDictionary<string, Uri> _EndPoints;
    readonly HttpClient _HttpClient;

    public GraphQLClientFactory(IReadOnlyDictionary<string, Uri> endPoints, HttpClient httpClient)
    {
        _EndPoints = endPoints;
        _HttpClient = httpClient;
    }

    /// <summary>
    /// An unknown name throws KeyNotFoundException from the dictionary. Each call returns a new
    /// client.
    /// </summary>
    public IGraphQLClient CreateGraphQLClient(string name) => new GraphQLHttpClient(_EndPoints[name], _HttpClient);
}
