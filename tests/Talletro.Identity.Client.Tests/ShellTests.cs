/*
 * End-to-end tests that host the example server in memory through WebApplicationFactory. They
 * build the client services with Shell.CreateServices and drive screens with text commands through
 * Shell.Execute. The answers string is the reader given to the services, one line per answer, and
 * _Output collects everything they and the shell write, which the tests match against focus
 * traces, messages and printed passwords. After driving a screen, a test reads the stored state
 * back through a fresh GraphQLClient on the identity or biz endpoint, or inspects the current view
 * model. xUnit makes a new instance for each test, so each test gets its own server, which Dispose
 * releases.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using System.Text.RegularExpressions;
using Talletro.Client;
using Talletro.Identity.Client.Extensions;
using Talletro.Identity.Client.Interfaces;
using Talletro.Identity.Client.Models;
using Talletro.Identity.Client.ViewModels;
using Talletro.Identity.Example;
using Talletro.Identity.Requests;
using Talletro.Shared.Models;

namespace Talletro.Identity.Client.Tests;

public sealed class ShellTests : IDisposable
{
    readonly WebApplicationFactory<Program> _Server = new();
    readonly StringWriter _Output = new();
    IServiceProvider _Services = null!;
    Shell _Shell = null!;

    /// <summary>
    /// Must run before Run, Screen, Client or Login. The shell itself reads nothing
    /// (TextReader.Null), so the only input is the answers given to the services; without a
    /// factory, requests go to the in-memory server.
    /// </summary>
    void Start(string answers = "", IGraphQLClientFactory? factory = null)
    {
        _Services = Shell.CreateServices(factory ?? Factory(_Server.CreateClient(), "http://localhost/"), new StringReader(answers), _Output);
        _Shell = new Shell(_Services, TextReader.Null, _Output);
    }

    /// <summary>
    /// Maps the client names "identity" and "biz" to GraphQL endpoints under one base url.
    /// </summary>
    static GraphQLClientFactory Factory(HttpClient httpClient, string url)
        => new(new Dictionary<string, Uri> { ["identity"] = new(url + "identity/graphql"), ["biz"] = new(url + "biz/graphql") }, httpClient);

    void Run(params string[] lines)
    {
        foreach (var line in lines)
            _Shell.Execute(line);
    }

    /// <summary>
    /// Casts whatever view model the last open command left as the current screen.
    /// </summary>
    T Screen<T>() => (T)_Shell.Screen!;

    /// <summary>
    /// A new GraphQLClient on the named endpoint, taken from the same factory service the screens
    /// use.
    /// </summary>
    GraphQLClient Client(string name) => new() { Client = _Services.GetRequiredService<IGraphQLClientFactory>().CreateGraphQLClient(name) };

    Task<bool> Login(string userName, string password)
        => _Services.GetRequiredService<IAuthenticationManager>().Login(new TokenRequest { UserName = userName, Password = password });

    public void Dispose() => _Server.Dispose();

    [Fact]
    public async Task RoleMgtAddsEditsAndRemovesRolesButKeepsBuiltInOnes()
    {
        Start("n\ny\n");
        Run("open RoleMgt",
            "Roles.ItemsSource[3].Description = 시스템 관리자",
            "Roles.AddCommand", "Roles.CurrentItem.Name = Tester",
            "select Roles.SelectedItems Roles.ItemsSource[2]", "Roles.RemoveCommand",
            "select Roles.SelectedItems Roles.ItemsSource[0]", "Roles.RemoveCommand",
            "SaveCommand");
        // The first SaveCommand leaves five roles on the server; the second save below brings the
        // list to the built-in four plus Tester.
        Assert.Equal(5, (await Client("identity").GetItems<Role>().Select()).Count);

        Run("SaveCommand");
        var roles = await Client("identity").GetItems<Role>().Select();
        Assert.Equal(["SuperAdmin", "Admin", "User", "Guest", "Tester"], roles.Select(r => r.Name));
        Assert.Equal("시스템 관리자", roles[1].Description);
        // After the save, every row on screen is back to Unchanged.
        Assert.Equal(roles.Count, Screen<RoleMgt>().Roles.ItemsSource!.Count(r => r.ModelState == ModelState.Unchanged));
    }

    [Fact]
    public async Task UserMgtRegistersEditsSoftDeletesAndResetsPasswords()
    {
        Start("y\ny\n");
        Run("open UserMgt",
            "Users.AddCommand", "Users.CurrentItem.UserName = choi", "Users.CurrentItem.Email = not-an-email", "SaveCommand",
            "Users.CurrentItem.Email = choi@talletro.kr",
            "Users.ItemsSource[1].NickName = 김 과장",
            "select Users.SelectedItems Users.ItemsSource[2]", "Users.RemoveCommand",
            "SaveCommand",
            "select Users.SelectedItems Users.ItemsSource[2]", "ResetPasswordCommand");
        // The first SaveCommand meets the bad email, prints its error, and the registration waits
        // until the email is corrected.
        Assert.Contains("invalid: User.Email", _Output.ToString());
        // The saved list hides soft-deleted users; ItemsSource[2] is then kim, so the last command
        // resets kim's password.
        Assert.Equal(["admin", "choi", "kim"], Screen<UserMgt>().Users.ItemsSource!.Select(u => u.UserName));

        Run("ShowDeletedUser = true");
        var users = Screen<UserMgt>().Users.ItemsSource!;
        Assert.Equal([false, false, false, true, true], users.Select(u => u.IsDeleted));
        Assert.Equal("김 과장", users[2].NickName);
        // Collects lines of the form "name: twelve digits and '!'", keyed by user name in print
        // order. choi's line comes from registration and kim's from the reset, since only kim is
        // reset.
        var passwords = Regex.Matches(_Output.ToString(), @"^(\w+): (\d{12}!)$", RegexOptions.Multiline).ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        Assert.Equal(["choi", "kim"], passwords.Keys);
        Assert.NotEqual(passwords["choi"], passwords["kim"]);
        Assert.False(await Login("choi", "123456789!"));
        Assert.True(await Login("choi", passwords["choi"]));
        Assert.False(await Login("kim", "kim1234!"));
        Assert.True(await Login("kim", passwords["kim"]));
        Assert.False(await Login("lee", "lee1234!"));
    }

    /// <summary>
    /// Each user role as "user id" plus the first character of the role id, sorted so the order of
    /// server rows does not matter.
    /// </summary>
    async Task<string[]> UserRoles()
        => (await Client("identity").GetItems<UserRole>().Select()).Select(r => $"{r.UserId} {r.RoleId[0]}").Order().ToArray();

    [Fact]
    public async Task UserRoleMgtGrantsAndRevokesRoles()
    {
        Start("y\n");
        // CheckCommand runs before anything is selected, and the first thing written is
        // "disabled".
        Run("open UserRoleMgt", "CheckCommand true",
            "select SelectedUserRoles Users[1].UserRoles[1]", "select SelectedUserRoles Users[1].UserRoles[2]",
            "ReverseCheckCommand", "SaveCommand");
        Assert.StartsWith("disabled", _Output.ToString());
        Assert.Equal(["u-admin a", "u-admin f", "u-kim 2", "u-lee 2"], await UserRoles());
        // The reverse toggled the two selected roles of Users[1], leaving one of its five flags
        // set.
        Assert.Equal([false, false, true, false, false], Screen<UserRoleMgt>().Users[1].UserRoles.Select(r => r.Used));
    }

    [Fact]
    public async Task RoleUserMgtGrantsAndRevokesUsers()
    {
        Start("y\n");
        Run("open RoleUserMgt",
            "select SelectedUserRoles Roles[0].UserRoles[0]", "select SelectedUserRoles Roles[2].UserRoles[2]",
            "ReverseCheckCommand", "SaveCommand");
        Assert.Equal(["u-admin 0", "u-admin a", "u-admin f", "u-kim 1"], await UserRoles());
        Assert.True(Screen<RoleUserMgt>().Roles[0].UserRoles[0].Used);
    }

    [Fact]
    public async Task UserPageMgtSetsAndClearsPagePermissions()
    {
        Start("y\n");
        Run("open UserPageMgt",
            "Users[0].UserPages[2].IsAllowed = true",
            "select SelectedUserPages Users[1].UserPages[1]", "CheckCommand null",
            "SaveCommand");
        var userPages = await Client("biz").GetItems<UserPage>().SetName("allUserPages").AddVariable("appId", "Default").Select();
        // The row set to null was cleared on the server, so the only row left is the one set to
        // true.
        Assert.Equal(["u-admin page2 True"], userPages.Select(p => $"{p.UserId} {p.PageId} {p.IsAllowed}"));
        Assert.True(Screen<UserPageMgt>().Users[0].UserPages[2].IsAllowed);
    }

    [Fact]
    public async Task RolePageMgtSetsAndClearsPagePermissionsAndSwitchesApps()
    {
        Start("y\n");
        Run("open RolePageMgt",
            "Roles[3].RolePages[0].IsAllowed = true",
            "select SelectedRolePages Roles[1].RolePages[1]", "CheckCommand null",
            "SaveCommand");
        var rolePages = await Client("biz").GetItems<RolePage>().SetName("allRolePages").AddVariable("appId", "Default").Select();
        Assert.Equal(["1 page2 False", "0 admin True"], rolePages.Select(p => $"{p.RoleId[0]} {p.PageId} {p.IsAllowed}"));

        // Switching the current app reloads each role's pages for that app.
        Run("AppDefinitions.CurrentItem = AppDefinitions.ItemsSource[1]");
        Assert.Equal(["m1", "m2"], Screen<RolePageMgt>().Roles[0].RolePages.Select(p => p.PageId));
    }

    [Fact]
    public async Task ChangeUserPopupLogsInAndTheCurrentUserFollows()
    {
        Start();
        // The first OkCommand runs with an empty UserName and the second with a wrong password;
        // each fails, writes focus and a message, and leaves DialogResult null.
        Run("open ChangeUserPopup", "OkCommand kim1234!", "UserName = kim", "OkCommand wrong");
        Assert.Null(Screen<ChangeUserPopup>().DialogResult);
        Assert.Null(await Client("identity").GetCurrentUser());

        Run("OkCommand kim1234!");
        Assert.True(Screen<ChangeUserPopup>().DialogResult);
        Assert.Equal("kim", (await Client("identity").GetCurrentUser())?.UserName);
        // The exact output: two focus moves, the empty-name message, then the login-failure
        // message.
        Assert.Equal(string.Join(Environment.NewLine, "focus: UserName", "focus: UserName", "사용자 아이디가 비어있습니다.",
            "로그인에 실패하였습니다. 사용자 아이디 혹은 비밀번호를 확인하십시오.", ""), _Output.ToString());

        await _Services.GetRequiredService<IAuthenticationManager>().Logout();
        Assert.Null(await Client("identity").GetCurrentUser());
    }

    [Fact]
    public void ChangeUserPopupShowsTheErrorWhenTheServerIsUnreachable()
    {
        // A real HttpClient aimed at port 1 fails to connect, and the popup writes the connection
        // error rather than throwing.
        Start(factory: Factory(new HttpClient(), "http://localhost:1/"));
        Run("open ChangeUserPopup", "UserName = kim", "OkCommand kim1234!");
        Assert.Null(Screen<ChangeUserPopup>().DialogResult);
        Assert.Contains("refused", _Output.ToString());
    }

    [Fact]
    public async Task ChangePasswordPopupChecksItsFieldsAndChangesThePassword()
    {
        Start();
        // The three OkCommand calls fail in turn: the confirmation is empty, then it does not
        // match, then the old password is wrong.
        Run("open ChangeUserPopup", "UserName = admin", "OkCommand admin1234!",
            "open ChangePasswordPopup", "OldPassword = wrong", "NewPassword = new5678!", "OkCommand",
            "NewPassword2 = other", "OkCommand",
            "NewPassword2 = new5678!", "OkCommand");
        Assert.Null(Screen<ChangePasswordPopup>().DialogResult);

        Run("OldPassword = admin1234!", "OkCommand");
        Assert.True(Screen<ChangePasswordPopup>().DialogResult);
        // Each failure writes its focus target and message; the wrong old password writes the
        // failure text, and the final call writes the success text.
        Assert.EndsWith(string.Join(Environment.NewLine, "focus: NewPassword2", "'비밀번호 확인'을 입력 하십시오.",
            "focus: NewPassword", "'신규 비밀번호'와 '비밀번호 확인'이 일치하지 않습니다.", "비밀번호 변경 실패", "변경 완료", ""), _Output.ToString());
        Assert.False(await Login("admin", "admin1234!"));
        Assert.True(await Login("admin", "new5678!"));
    }

    [Fact]
    public async Task ClaimCallsDeleteAndAddClaims()
    {
        Start();
        var identity = Client("identity");
        // Each call deletes the claims with the given ids and then adds the new ones; the new role
        // claim ends up with id 3.
        await identity.UpdateRoleClaims([1], [new RoleClaim { RoleId = "r", ClaimType = "Permission", ClaimValue = "Roles.Edit" }]);
        await identity.UpdateUserClaims([2], [new UserClaim { UserId = "u-lee", ClaimType = "Permission", ClaimValue = "Pages.View" }]);

        Assert.Equal(["2 Pages.View", "3 Roles.Edit"], (await identity.GetItems<RoleClaim>().Select()).Select(c => $"{c.Id} {c.ClaimValue}"));
        Assert.Equal(["u-kim Reports.View", "u-lee Pages.View"], (await identity.GetItems<UserClaim>().Select()).Select(c => $"{c.UserId} {c.ClaimValue}"));
    }

    [Fact]
    public async Task PageCallsReturnTheAppPagesAndTheRows()
    {
        Start();
        var biz = Client("biz");
        // Each call returns the app pages together with the permission rows of one user or role.
        var (pages, userPages) = await biz.GetUserPageMgtItems("u-kim");
        var (mesPages, rolePages) = await biz.GetRolePageMgtItems("11111111-1111-1111-1111-111111111111");

        Assert.Equal(["admin", "page1", "page2"], pages!.Select(p => p.PageId));
        Assert.Equal("admin", pages!.ElementAt(1).ParentPage?.PageId);
        Assert.Equal(["page1 True"], userPages!.Select(p => $"{p.PageId} {p.IsAllowed}"));
        Assert.Equal(["page2 False"], rolePages!.Select(p => $"{p.PageId} {p.IsAllowed}"));
        // The biz endpoint has no users field, so the server's error comes back as an
        // InvalidOperationException carrying its message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => biz.SendQueryAsync("{users{nodes{id}}}"));
        Assert.Equal("Unknown field 'users'", error.Message);
    }
}
