// Stand-in for the Talletro identity and biz GraphQL servers: an in-memory store answering the module's queries and mutations.
using GraphQLParser.AST;
using Newtonsoft.Json.Linq;

public class Store
{
    static readonly Dictionary<string, string[]> _Types = new()
    {
        ["users"] = "id userName email emailConfirmed phoneNumber nickName isDeleted deletedOn isActive refreshTokenPool refreshTokenExpiryMinutes".Split(' '),
        ["roles"] = ["id", "name", "description"],
        ["userRoles"] = ["userId", "roleId"],
        ["roleClaims"] = ["id", "roleId", "claimType", "claimValue", "description", "group"],
        ["userClaims"] = ["id", "userId", "claimType", "claimValue"],
        ["appDefinitions"] = ["appId", "used", "sortOrder"],
        ["pages"] = "appId pageId parentPageId pageName isFolder glyph webIcon sortOrder used isPublic parentPage".Split(' '),
        ["rolePages"] = ["roleId", "appId", "pageId", "isAllowed"],
        ["userPages"] = ["userId", "appId", "pageId", "isAllowed"],
        ["updated"] = ["lastModifiedOn"],
    };
    static readonly Dictionary<string, string> _IdentityLists = Map("users roles userRoles roleClaims userClaims");
    static readonly Dictionary<string, string> _BizLists = Map("appDefinitions pages allRolePages:rolePages allUserPages:userPages userPages:pages userPagesById:userPages rolePagesById:rolePages");
    readonly Dictionary<string, List<JObject>> _Rows = _Types.Keys.ToDictionary(k => k, _ => new List<JObject>());
    readonly Dictionary<string, string> _Passwords = new(), _Tokens = new();

    public Store()
    {
        string[] r = [Id('f'), Id('a'), Id('1'), Id('0'), Id('2')];
        Add("roles", r[0], "SuperAdmin", "최고 관리자");
        Add("roles", r[1], "Admin", "관리자");
        Add("roles", r[2], "User", "일반 사용자");
        Add("roles", r[3], "Guest", "손님");
        Add("roles", r[4], "Manager", "생산 관리자");
        string[] names = ["admin", "kim", "lee", "park"], nicks = ["관리자", "김철수", "이영희", "박민수"];
        for (var i = 0; i < 4; i++)
        {
            Add("users", "u-" + names[i], names[i], names[i] + "@talletro.kr", true, $"010-1234-000{i + 1}", nicks[i], i == 3, i == 3 ? "2024-01-15T09:00:00.0000000Z" : null, true);
            _Passwords["u-" + names[i]] = names[i] + "1234!";
        }
        Add("userRoles", "u-admin", r[0]);
        Add("userRoles", "u-admin", r[1]);
        Add("userRoles", "u-kim", r[2]);
        Add("userRoles", "u-lee", r[4]);
        Add("roleClaims", 1, r[1], "Permission", "Users.Edit", "사용자 편집", "Users");
        Add("roleClaims", 2, r[2], "Permission", "Pages.View", "화면 조회", "Pages");
        Add("userClaims", 1, "u-kim", "Permission", "Reports.View");
        Add("userClaims", 2, "u-lee", "Department", "Production");
        Add("appDefinitions", "Default", true, 1);
        Add("appDefinitions", "Mes", true, 2);
        Add("appDefinitions", "Legacy", false, 3);
        Add("pages", "Default", "admin", null, "Admin", true, null, null, 1, true, false);
        Add("pages", "Default", "page1", "admin", "사용자 관리", false, null, null, 2, true, false);
        Add("pages", "Default", "page2", "admin", "역할 관리", false, null, null, 3, true, false);
        Add("pages", "Mes", "m1", null, "작업 지시", false, null, null, 1, true, false);
        Add("pages", "Mes", "m2", null, "생산 실적", false, null, null, 2, true, false);
        Add("pages", "Legacy", "l1", null, "구 화면", false, null, null, 1, true, false);
        Add("rolePages", r[1], "Default", "page1", true);
        Add("rolePages", r[2], "Default", "page2", false);
        Add("userPages", "u-kim", "Default", "page1", true);
        Add("userPages", "u-lee", "Mes", "m1", false);
    }

    static string Id(char c) => string.Join('-', new[] { 8, 4, 4, 4, 12 }.Select(n => new string(c, n)));

    static Dictionary<string, string> Map(string s) => s.Split(' ').Select(p => p.Split(':')).ToDictionary(p => p[0], p => p[^1]);

    void Add(string t, params object?[] v) => _Rows[t].Add(new JObject(_Types[t].Zip(v, (k, x) => new JProperty(k, x))));

    public static IEnumerable<GraphQLField> Fields(GraphQLSelectionSet? s) => s?.Selections.OfType<GraphQLField>() ?? [];

    public static string Key(GraphQLField f) => (f.Alias?.Name ?? f.Name).StringValue;

    public string? UserOf(string token) => _Tokens.GetValueOrDefault(token);

    public JToken Resolve(bool identity, GraphQLField f, JObject a, string? uid)
    {
        var n = f.Name.StringValue;
        if ((identity ? _IdentityLists : _BizLists).TryGetValue(n, out var t))
            return List(t, a, f);
        if (!identity)
        {
            if (n is not ("deleteRolePages" or "updateRolePages" or "deleteUserPages" or "updateUserPages"))
                throw new Exception($"Unknown field '{n}'");
            t = n.Contains("Role") ? "rolePages" : "userPages";
            string[] k = [t[..^5] + "Id", "appId", "pageId"];
            return n.StartsWith("delete") ? Delete(t, a["items"], k) : Put(t, L(a["items"]), k, "isAllowed");
        }
        return n switch
        {
            "currentUser" => Project(uid == null ? null : FindUser(uid), "users", f.SelectionSet),
            "token" => Token(a["request"]),
            "changePassword" => ChangePassword(a["request"], uid),
            "resetPasswordsByAdmin" => ResetPasswords(a["requests"]),
            "registerUsers" => L(a["requests"]).Count(Register),
            "updateUsers" => new JArray(L(a["users"]).Select(x => UpdateUser(x, f)).ToList()),
            "deleteRoles" => DeleteRoles(a["ids"]),
            "updateRoles" => Put("roles", L(a["roles"]).Select(NewId), ["id"], "name", "description"),
            "updateUserRoles" => Delete("userRoles", a["deleteItems"], ["userId", "roleId"])
                + Put("userRoles", L(a["addItems"]).Where(x => !_Rows["userRoles"].Any(r => Same(r, x, ["userId", "roleId"]))), ["userId", "roleId"]),
            "deleteRoleClaims" => DeleteIds("roleClaims", "id", a["ids"]),
            "updateRoleClaims" => L(a["roleClaims"]).Count(x => AddClaim("roleClaims", x)),
            "deleteUserClaims" => DeleteIds("userClaims", "id", a["ids"]),
            "updateUserClaims" => L(a["userClaims"]).Count(x => AddClaim("userClaims", x)),
            _ => throw new Exception($"Unknown field '{n}'")
        };
    }

    static JArray L(JToken? t) => t switch { JArray a => a, null or { Type: JTokenType.Null } => [], _ => [t] };

    static bool Same(JObject r, JToken x, string[] k) => k.All(c => JToken.DeepEquals(r[c] ?? JValue.CreateNull(), x[c] ?? JValue.CreateNull()));

    static void Check(string t, string field)
    {
        if (!_Types[t].Contains(field))
            throw new Exception($"Unknown field '{field}' on {t}");
    }

    JToken List(string t, JObject a, GraphQLField f)
    {
        IEnumerable<JObject> rows = _Rows[t];
        foreach (var p in a.Properties().Where(p => p.Name != "order"))
            foreach (var (k, v) in p.Name != "where" ? [(p.Name, p.Value)] : (p.Value as JObject ?? []).Properties().Select(Eq))
            {
                Check(t, k);
                rows = rows.Where(r => JToken.DeepEquals(r[k] ?? JValue.CreateNull(), v));
            }
        IOrderedEnumerable<JObject>? sorted = null;
        foreach (var p in L(a["order"]).OfType<JObject>().SelectMany(o => o.Properties()))
        {
            Check(t, p.Name);
            Func<JObject, JToken> key = r => r[p.Name] ?? JValue.CreateNull();
            var desc = (string?)p.Value == "DESC";
            sorted = sorted == null ? desc ? rows.OrderByDescending(key, _Order) : rows.OrderBy(key, _Order)
                : desc ? sorted.ThenByDescending(key, _Order) : sorted.ThenBy(key, _Order);
        }
        var list = (sorted ?? rows).ToList();
        var o = new JObject();
        foreach (var s in Fields(f.SelectionSet))
            o[Key(s)] = s.Name.StringValue == "nodes" ? new JArray(list.Select(r => Project(r, t, s.SelectionSet)))
                : throw new Exception($"Unknown field '{s.Name.StringValue}' on {f.Name.StringValue}");
        return o;
    }

    static (string, JToken) Eq(JProperty q) => q.Value is JObject c && c.Count == 1 && c.Property("eq") is { } e
        ? (q.Name, e.Value) : throw new Exception($"Only eq filters are supported: {q.Name}");

    static readonly Comparer<JToken> _Order = Comparer<JToken>.Create((x, y) => ((JValue)x).CompareTo((JValue)y));

    JToken Project(JObject? r, string t, GraphQLSelectionSet? s)
    {
        if (r == null)
            return JValue.CreateNull();
        var o = new JObject();
        foreach (var f in Fields(s))
        {
            var n = f.Name.StringValue;
            // A spec-following GraphQL server answers __typename on any object, but this stub
            // rejects it, because only names listed in _Types pass Check.
            Check(t, n);
            o[Key(f)] = n != "parentPage" ? r[n] ?? JValue.CreateNull()
                : Project(_Rows[t].FirstOrDefault(p => JToken.DeepEquals(p["appId"], r["appId"]) && (string?)r["parentPageId"] is { } pp && (string?)p["pageId"] == pp), t, f.SelectionSet);
        }
        return o;
    }

    JObject? FindUser(string? id) => _Rows["users"].FirstOrDefault(u => (string?)u["id"] == id);

    JObject User(JToken x) => FindUser((string?)x["id"]) ?? throw new Exception($"Unknown user '{x["id"]}'");

    JToken Token(JToken? r)
    {
        var u = _Rows["users"].FirstOrDefault(u => (string?)u["userName"] == (string?)r?["userName"]);
        if (u == null || _Passwords[(string)u["id"]!] != (string?)r!["password"] || (bool?)u["isDeleted"] == true || (bool?)u["isActive"] == false)
            return JValue.CreateNull();
        var token = Guid.NewGuid().ToString();
        _Tokens[token] = (string)u["id"]!;
        return token;
    }

    bool ChangePassword(JToken? r, string? uid)
    {
        if (uid == null)
            throw new Exception("Not logged in");
        if (_Passwords[uid] != (string?)r?["password"] || (string?)r?["newPassword"] is not { } p || p != (string?)r["confirmNewPassword"])
            return false;
        _Passwords[uid] = p;
        return true;
    }

    bool ResetPasswords(JToken? requests)
    {
        foreach (var x in L(requests))
            _Passwords[(string)User(x)["id"]!] = Confirmed(x, "password", "confirmPassword");
        return true;
    }

    static string Confirmed(JToken x, string p, string c) =>
        (string?)x[p] is { } s && s == (string?)x[c] ? s : throw new Exception("Password and confirmation differ");

    bool Register(JToken x)
    {
        var name = (string?)x["userName"];
        if (string.IsNullOrEmpty(name) || _Rows["users"].Any(u => (string?)u["userName"] == name))
            throw new Exception($"User name '{name}' is empty or taken");
        var id = Guid.NewGuid().ToString();
        _Passwords[id] = Confirmed(x, "password", "confirmPassword");
        Add("users", id, name, x["email"], x["autoConfirmEmail"], x["phoneNumber"], x["nickName"], false, null, x["activateUser"], null, null);
        return true;
    }

    JToken UpdateUser(JToken x, GraphQLField f)
    {
        var u = User(x);
        var now = DateTime.UtcNow.ToString("o");
        foreach (var k in new[] { "nickName", "email", "phoneNumber", "isActive" })
            if (x[k] != null)
                u[k] = x[k];
        if (x["isDeleted"] is { Type: JTokenType.Boolean } d)
        {
            if ((bool)d != ((bool?)u["isDeleted"] == true))
                u["deletedOn"] = (bool)d ? now : null;
            u["isDeleted"] = d;
        }
        return Project(new JObject { ["lastModifiedOn"] = now }, "updated", f.SelectionSet);
    }

    static JToken NewId(JToken x)
    {
        if (string.IsNullOrEmpty((string?)x["id"]))
            x["id"] = Guid.NewGuid().ToString();
        return x;
    }

    int DeleteRoles(JToken? ids)
    {
        DeleteIds("userRoles", "roleId", ids);
        DeleteIds("roleClaims", "roleId", ids);
        return DeleteIds("roles", "id", ids);
    }

    int DeleteIds(string t, string k, JToken? ids)
    {
        var set = L(ids).Select(i => i.ToString()).ToHashSet();
        return _Rows[t].RemoveAll(r => set.Contains(r[k]?.ToString() ?? ""));
    }

    int Delete(string t, JToken? items, string[] k) => L(items).Sum(x => _Rows[t].RemoveAll(r => Same(r, x, k)));

    int Put(string t, IEnumerable<JToken> items, string[] k, params string[] v)
    {
        var n = 0;
        foreach (var x in items)
        {
            var r = _Rows[t].FirstOrDefault(r => Same(r, x, k));
            if (r == null)
                _Rows[t].Add(r = new JObject(k.Select(c => new JProperty(c, x[c]))));
            foreach (var c in v.Where(c => x[c] != null))
                r[c] = x[c];
            n++;
        }
        return n;
    }

    bool AddClaim(string t, JToken x)
    {
        var r = new JObject { ["id"] = (_Rows[t].Max(r => (int?)r["id"]) ?? 0) + 1 };
        foreach (var c in _Types[t].Skip(1))
            r[c] = x[c] ?? JValue.CreateNull();
        _Rows[t].Add(r);
        return true;
    }
}
