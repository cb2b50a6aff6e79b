/*
 * Tests that need no server. They cover change tracking in ModelCollection, the query text that
 * GraphQLClient builds from pagination contexts, and the mutation text and variables that it
 * builds from a mutation bag. RecordingClient takes the place of the transport, so each test
 * checks only what would be sent.
 */
using GraphQL;
using GraphQL.Client.Abstractions;
using Newtonsoft.Json.Linq;
using Talletro.Client;
using Talletro.Identity.Client.Models;
using Talletro.Identity.Client.ViewModels;
using Talletro.Shared.Models;

namespace Talletro.Identity.Client.Tests;

public class RuleTests
{
    /// <summary>
    /// Keeps every request and answers each one with an empty data object, so GraphQLClient calls
    /// finish without a server.
    /// </summary>
    class RecordingClient : IGraphQLClient
    {
        public List<GraphQLRequest> Requests { get; } = new();

        public Task<GraphQLResponse> SendQueryAsync(GraphQLRequest request, CancellationToken cancellationToken = default)
        {
            Requests.Add(request);
            return Task.FromResult(new GraphQLResponse { Data = new JObject() });
        }

        public Task<GraphQLResponse> SendMutationAsync(GraphQLRequest request, CancellationToken cancellationToken = default)
            => SendQueryAsync(request, cancellationToken);
    }

    [Fact]
    public void CollectionTracksAddedEditedRemovedRowsAndChangesInsideRows()
    {
        // Built with tracing off, so the edit two lines below leaves no change and GetChanges is
        // empty.
        var roles = new[] { new RoleWithUsers { Id = "r1" }, new RoleWithUsers { Id = "r2" }, new RoleWithUsers { Id = "r3" } }.ToModelCollection(false);
        // ToModelCollection traces by default, so this inner collection records changes even while
        // the outer one does not.
        roles[0].UserRoles = new[] { new UserRoleCheck { UserId = "u1", RoleId = "r1" } }.ToModelCollection();
        roles[1].Description = "while off";
        Assert.Empty(roles.GetChanges());

        roles.UseTraceDataChanges(true);
        roles[0].UserRoles[0].Used = true;
        roles[1].Description = "edited";
        roles.Add(new RoleWithUsers { Id = "r4" });
        var addedThenRemoved = new RoleWithUsers();
        roles.Add(addedThenRemoved);
        // This row was Added and is then removed, so TrackRemoval drops it and it never shows up
        // as a change.
        roles.Remove(addedThenRemoved);
        roles.Remove(roles[2]);

        // Live rows come first in index order (r1 and r2 modified, r4 added), then the side list
        // of deleted rows (r3); the row that was added and then removed is absent.
        Assert.Equal([ModelState.Modified, ModelState.Modified, ModelState.Added, ModelState.Deleted], roles.GetChanges().Select(r => r.ModelState));
        Assert.Equal(["r3"], roles.GetChanges(ModelState.Deleted).Select(r => r.Id));
        Assert.Equal([roles[0].UserRoles[0]], roles[0].UserRoles.GetChanges());

        // Clear runs TrackRemoval on r1, r2 and r4; r4 is Added and is dropped, so r1 and r2
        // follow the r3 that was already deleted.
        roles.Clear();
        Assert.Equal(["r3", "r1", "r2"], roles.GetChanges(ModelState.Deleted).Select(r => r.Id));
    }

    [Fact]
    public async Task QueryCarriesWhereOrderNameArgumentAndSelection()
    {
        var recorder = new RecordingClient();
        var appId = "Mes";
        // All three contexts go out as one request: Where(null) adds no where argument, SetName
        // and AddVariable replace the default field and add its argument, and SetSelect narrows
        // the node fields that would otherwise list every User property.
        await new GraphQLClient { Client = recorder }.GetItems(
            new TalletroGraphQLPaginationContext<User>().Where(u => u.IsDeleted == false).OrderBy(new SortInput("UserName"), new SortInput("Id")),
            new TalletroGraphQLPaginationContext<RolePage>().SetName("allRolePages").AddVariable("appId", appId).SetSelect(r => new { r.RoleId, r.IsAllowed }),
            new TalletroGraphQLPaginationContext<AppDefinition>().Where(null));

        Assert.Equal("{users(where:{isDeleted:{eq:false}},order:[{userName:ASC},{id:ASC}]){nodes{id userName email emailConfirmed phoneNumber nickName isDeleted deletedOn isActive refreshTokenPool refreshTokenExpiryMinutes}} "
            + "allRolePages(appId:\"Mes\"){nodes{roleId isAllowed}} appDefinitions{nodes{appId used sortOrder}}}", recorder.Requests.Single().Query);
    }

    [Fact]
    public async Task MutationBagDeletesByKeyAndUpsertsOnlyChangedRowsWhileTracing()
    {
        // The rows are built before tracing starts, so only the two rows edited below count as
        // changed.
        var rows = new[] { "p1", "p2", "p3" }.Select(p => new RolePage { RoleId = "r", AppId = "Default", PageId = p, IsAllowed = true }).ToModelCollection();
        rows[0].IsAllowed = null;
        rows[1].IsAllowed = false;
        var recorder = new RecordingClient();

        // Each DeleteItems or UpdateItems call adds one variable, named $v0, $v1 and so on, and
        // one field. The traced update keeps only p2, because p1 goes to the delete and p3 is
        // unchanged. The untraced update sends p1 whatever its state.
        await new GraphQLClient { Client = recorder }.SaveItems(new GraphQLMutationBag()
            .DeleteItems(rows.Where(r => r.IsAllowed == null))
            .UpdateItems(rows.Where(r => r.IsAllowed != null))
            .UpdateItems(rows.Take(1), useTraceDataChanges: false));

        var request = recorder.Requests.Single();
        Assert.Equal("mutation saveItems($v0:[RolePageInput],$v1:[RolePageInput],$v2:[RolePageInput]){deleteRolePages(items:$v0) updateRolePages(items:$v1) updateRolePages(items:$v2)}", request.Query);
        var variables = JObject.FromObject(request.Variables!);
        // Delete items carry only the key fields, with no isAllowed.
        Assert.Equal("""[{"roleId":"r","appId":"Default","pageId":"p1"}]""", variables["v0"]!.ToString(Newtonsoft.Json.Formatting.None));
        Assert.Equal("""[{"roleId":"r","appId":"Default","pageId":"p2","isAllowed":false}]""", variables["v1"]!.ToString(Newtonsoft.Json.Formatting.None));
        Assert.Equal("p1", variables["v2"]![0]!["pageId"]);
    }
}
