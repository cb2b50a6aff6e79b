/*
 * Logs in by sending a token mutation to the identity endpoint. On success it sets the returned
 * value as a Bearer Authorization header on that client's HttpClient, so later requests through it
 * carry it. Logout removes the header.
 */
using System.Net.Http.Headers;
using GraphQL.Client.Http;
using Talletro.Client;
using Talletro.Identity.Client.Interfaces;
using Talletro.Identity.Requests;

namespace Talletro.Identity.Client;

public class AuthenticationManager : IAuthenticationManager
{
    readonly GraphQLHttpClient _IdentityGraphQLClient;

    public AuthenticationManager(IGraphQLClientFactory graphQLClientFactory)
    {
        // The cast requires the factory to return a GraphQLHttpClient, because the header is set
        // on its HttpClient.
        _IdentityGraphQLClient = (GraphQLHttpClient)graphQLClientFactory.CreateGraphQLClient("identity");
    }

    public async Task<bool> Login(TokenRequest request)
    {
        var data = await new GraphQLClient { Client = _IdentityGraphQLClient }
            .SendMutationAsync(@"mutation token($request:TokenRequestInput){token(request:$request)}", new { request }, "token");
        // A null token, whether the field is null or missing, means the login failed and leaves
        // any existing header in place.
        var token = data["token"]?.ToObject<string?>();
        if (token != null)
            _IdentityGraphQLClient.HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return token != null;
    }

    public Task Logout()
    {
        _IdentityGraphQLClient.HttpClient.DefaultRequestHeaders.Authorization = null;
        return Task.CompletedTask;
    }
}
