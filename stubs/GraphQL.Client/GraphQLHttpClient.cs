// Stand-in for GraphQL.Client (not served on NuGet): a GraphQL request posted as JSON over HTTP, and its answer.
using System.Text;
using GraphQL.Client.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace GraphQL
{
    public class GraphQLRequest
    {
        public string Query { get; set; } = "";
        public object? Variables { get; set; }
        public string? OperationName { get; set; }
    }

    public class GraphQLError
    {
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Unlike the library, whose GraphQLResponse&lt;T&gt; is generic with Data of type T, this stub
    /// always gives Data as a raw JObject.
    /// </summary>
    public class GraphQLResponse
    {
        public JObject? Data { get; set; }
        public GraphQLError[]? Errors { get; set; }
    }
}

namespace GraphQL.Client.Abstractions
{
    public interface IGraphQLClient
    {
        Task<GraphQLResponse> SendQueryAsync(GraphQLRequest request, CancellationToken cancellationToken = default);
        Task<GraphQLResponse> SendMutationAsync(GraphQLRequest request, CancellationToken cancellationToken = default);
    }
}

namespace GraphQL.Client.Http
{
    public class GraphQLHttpClient : IGraphQLClient
    {
        static readonly JsonSerializerSettings _SerializerSettings = new() { ContractResolver = new CamelCasePropertyNamesContractResolver() };

        public GraphQLHttpClient(Uri endPoint, HttpClient httpClient)
        {
            EndPoint = endPoint;
            HttpClient = httpClient;
        }

        public Uri EndPoint { get; }
        public HttpClient HttpClient { get; }

        public async Task<GraphQLResponse> SendQueryAsync(GraphQLRequest request, CancellationToken cancellationToken = default)
        {
            var content = new StringContent(JsonConvert.SerializeObject(request, _SerializerSettings), Encoding.UTF8, "application/json");
            using var response = await HttpClient.PostAsync(EndPoint, content, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // A failed status whose body looks like JSON is still parsed as a GraphQL answer; any
            // other failure throws, carrying the status code.
            if (!response.IsSuccessStatusCode && !body.StartsWith('{'))
                throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}", null, response.StatusCode);
            return JsonConvert.DeserializeObject<GraphQLResponse>(body)!;
        }

        public Task<GraphQLResponse> SendMutationAsync(GraphQLRequest request, CancellationToken cancellationToken = default)
            => SendQueryAsync(request, cancellationToken);
    }
}
