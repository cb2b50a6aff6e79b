// Stand-in for the Talletro identity and biz GraphQL servers: HTTP endpoints that parse a GraphQL request and let the in-memory store answer its fields.
using System.Globalization;
using GraphQLParser;
using GraphQLParser.AST;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<Store>();
var app = builder.Build();
app.MapPost("/identity/graphql", (HttpContext c, Store s) => Handle(c, s, true));
app.MapPost("/biz/graphql", (HttpContext c, Store s) => Handle(c, s, false));
app.Run();

static async Task<IResult> Handle(HttpContext c, Store s, bool identity)
{
    JObject result;
    try
    {
        var text = await new StreamReader(c.Request.Body).ReadToEndAsync();
        var body = JsonConvert.DeserializeObject<JObject>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })!;
        var vars = body["variables"] as JObject ?? new JObject();
        var ops = Parser.Parse((string?)body["query"] ?? "").Definitions.OfType<GraphQLOperationDefinition>().ToList();
        // When operationName names no operation, this stub falls back to the first one, while the
        // GraphQL spec answers with an error. The stub also runs the operation without validating
        // it against a schema.
        var op = ops.Find(o => o.Name?.StringValue == (string?)body["operationName"]) ?? ops[0];
        var auth = c.Request.Headers.Authorization.ToString();
        var data = new JObject();
        lock (s)
        {
            var uid = auth.StartsWith("Bearer ") ? s.UserOf(auth[7..].Trim()) : null;
            foreach (var f in Store.Fields(op.SelectionSet))
            {
                var a = new JObject();
                foreach (var x in f.Arguments ?? new GraphQLArguments([]))
                    a[x.Name.StringValue] = Val(x.Value, vars);
                data[Store.Key(f)] = s.Resolve(identity, f, a, uid);
            }
        }
        result = new JObject { ["data"] = data };
    }
    catch (Exception e)
    {
        result = new JObject { ["data"] = JValue.CreateNull(), ["errors"] = new JArray(new JObject { ["message"] = e.Message }) };
    }
    return Results.Content(result.ToString(Formatting.None), "application/json; charset=utf-8");
}

static JToken Val(GraphQLValue v, JObject vars) => v switch
{
    GraphQLVariable x => vars[x.Name.StringValue]?.DeepClone() ?? JValue.CreateNull(),
    GraphQLStringValue x => (string)x.Value,
    GraphQLIntValue x => long.Parse(x.Value.Span),
    GraphQLFloatValue x => double.Parse(x.Value.Span, CultureInfo.InvariantCulture),
    GraphQLBooleanValue x => x.BoolValue,
    GraphQLEnumValue x => x.Name.StringValue,
    GraphQLListValue x => new JArray((x.Values ?? []).Select(i => Val(i, vars))),
    GraphQLObjectValue x => new JObject((x.Fields ?? []).Select(i => new JProperty(i.Name.StringValue, Val(i.Value, vars)))),
    _ => JValue.CreateNull()
};
