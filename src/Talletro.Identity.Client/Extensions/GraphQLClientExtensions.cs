/*
 * Wraps the identity GraphQL API as extension methods on GraphQLClient. Each method builds a fixed
 * operation string, passes anonymous objects as variables, and sends them through SendQueryAsync
 * or SendMutationAsync with an operation name that matches the text. It then reads the named
 * fields of the returned data. Batch save methods split models by ModelState flags into separate
 * lists, so one request can add or delete and update. Methods that create or reset accounts
 * generate passwords on the client and return them keyed by user.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Talletro.Client;
using Talletro.Identity.Client.Models;
using Talletro.Identity.Models;
using Talletro.Identity.Requests;
using Talletro.Shared.Graphql;
using Talletro.Shared.Models;
using Newtonsoft.Json.Linq;

namespace Talletro.Identity.Client.Extensions;
public static class GraphQLClientExtensions
{
    /// <summary>
    /// Requests only userName, nickName, email and phoneNumber, so Id, the flags and UserClaims are
    /// not filled from the response. The result is null when the data has no currentUser field.
    /// </summary>
    public static async Task<User?> GetCurrentUser(this GraphQLClient client)
    {
        User? user = null;
        try
        {
            string q = @"{currentUser{userName,nickName,email,phoneNumber}}";
            var data = await client.SendQueryAsync(q);
            user = data["currentUser"]?.ToObject<User>();
        }
        catch (Exception ex) { throw; }
        return user;
    }

    /// <summary>
    /// Returns true only when changePassword deserializes to true; a missing, null or false field
    /// gives false.
    /// </summary>
    public static async Task<bool> ChangePassword(this GraphQLClient client, ChangePasswordRequest request)
    {
        bool successed = default;
        try
        {
            var q = @"mutation changePassword($request:ChangePasswordRequestInput){changePassword(request:$request)}";
            var variables = new { request };

            var data = await client.SendMutationAsync(q, variables, "changePassword");
            successed = data["changePassword"]?.ToObject<bool?>() == true;
        }
        catch (Exception ex) { throw; }
        return successed;
    }
    /// <summary>
    /// Builds a 13-character password: 12 digits drawn by the cryptographic RandomNumberGenerator,
    /// followed by a literal '!'.
    /// </summary>
    static string NewPassword() => RandomNumberGenerator.GetString("0123456789", 12) + "!";

    /// <summary>
    /// On a true result, returns a map from id to the new plain password; any other result gives an
    /// empty dictionary. Duplicate ids make ToDictionary throw ArgumentException after the server
    /// has accepted the reset.
    /// </summary>
    public static async Task<Dictionary<string, string>> ForceResetPassword(this GraphQLClient client, IEnumerable<string> ids)
    {
        bool successed = default;
        // ToList fixes the generated passwords once, so the values sent are the values returned; a
        // deferred Select would call NewPassword again on each enumeration.
        List<ForceResetPasswordRequest> requests = ids.Select(i => new ForceResetPasswordRequest
        {
            Id = i
            , Password = NewPassword()
        }).ToList();
        requests.ForEach(r => r.ConfirmPassword = r.Password);
        try
        {
            var q = @"mutation resetPassword($requests:[ForceResetPasswordRequestInput]){resetPasswordsByAdmin(requests:$requests)}";
            var variables = new { requests };

            var data = await client.SendMutationAsync(q, variables, "resetPassword");
            successed = data["resetPasswordsByAdmin"]?.ToObject<bool?>() == true;
        }
        catch (Exception ex) { throw; }
        return successed ? requests.ToDictionary(r => r.Id, r => r.Password) : new();
    }

    /// <summary>
    /// Sends registrations and updates in one request and returns UserName mapped to the generated
    /// password for each registration. The response is not inspected, and with no Added items the
    /// map is empty.
    /// </summary>
    public static async Task<Dictionary<string, string>> UpdateUsers(this GraphQLClient client, IEnumerable<User> items)
    {
        string query = @"mutation updateUsers($registers:[RegisterRequestInput],$updateUsers:[UpdateUserRequestInput]){
registerUsers(requests:$registers) updateUsers(users:$updateUsers){lastModifiedOn}}";

        try
        {
            // IsActive is sent as ActivateUser and EmailConfirmed as AutoConfirmEmail; Id is not
            // sent for new users.
            List<RegisterRequest> registers = items.Where(u => u.ModelState == ModelState.Added)
                .Select(i => new RegisterRequest
                {
                    Email = i.Email
                    , UserName = i.UserName
                    , NickName = i.NickName
                    , Password = NewPassword()
                    , PhoneNumber = i.PhoneNumber
                    , ActivateUser = i.IsActive
                    , AutoConfirmEmail = i.EmailConfirmed
                }).ToList();
            registers.ForEach(r => r.ConfirmPassword = r.Password);
            // HasFlag on the combined mask matches users whose ModelState bits all lie within
            // Modified and Deleted. Deleted users go through updateUsers with their IsDeleted
            // value. This sequence stays deferred until the variables are serialized.
            IEnumerable<UpdateUserRequest> updated = items.Where(u => (ModelState.Modified | ModelState.Deleted).HasFlag(u.ModelState))
                .Select(i => new UpdateUserRequest
                {
                    Id = i.Id
                    , NickName = i.NickName
                    , Email = i.Email
                    , PhoneNumber = i.PhoneNumber
                    , IsActive = i.IsActive
                    , IsDeleted = i.IsDeleted
                });
            var variables = new { registers, updateUsers = updated };
            await client.SendMutationAsync(query, variables, "updateUsers");
            // A duplicate UserName among Added users makes ToDictionary throw after the mutation
            // has already been sent.
            return registers.ToDictionary(r => r.UserName, r => r.Password);
        }
        catch (Exception ex) { throw; }
    }

    /// <summary>
    /// Deletes Deleted roles by Id and sends Added or Modified roles whole to updateRoles. Returns
    /// the sum of the two integer results, counting missing or null as 0; for example, 2 and 3 give
    /// 5.
    /// </summary>
    public static async Task<int> UpdateRoles(this GraphQLClient client, IEnumerable<Role> items)
    {
        string query = @"mutation updateRoles($deleteIds:[String],$updateRoles:[RoleInput]){
deleteRoles(ids:$deleteIds) updateRoles(roles:$updateRoles)}";
        var result = 0;
        try
        {
            IEnumerable<string> deleteIds = items.Where(r => r.ModelState == ModelState.Deleted).Select(r => r.Id);
            IEnumerable<Role> updateRoles = items.Where(r => (ModelState.Modified | ModelState.Added).HasFlag(r.ModelState));

            var data = await client.SendMutationAsync(query, new { deleteIds, updateRoles }, "updateRoles");

            result = (data["deleteRoles"]?.ToObject<int?>()??0) + (data["updateRoles"]?.ToObject<int?>() ?? 0);
        }
        catch (Exception ex) { throw; }
        return result;
    }

    /// <summary>
    /// Either list may be null. Each item is reduced to its UserId and RoleId pair, and the result
    /// is 0 when the field is missing or null.
    /// </summary>
    public static async Task<int> UpdateUserRoles(this GraphQLClient client, IEnumerable<UserRole>? delItems = null, IEnumerable<UserRole>? addItems = null)
    {
        string query = @"mutation updateUserRoles($delItems:[UserRoleInput],$addItems:[UserRoleInput]){
updateUserRoles(deleteItems:$delItems,addItems:$addItems)}";
        var result = 0;
        try
        {
            var updateResult = await client.SendMutationAsync(query
                , new
                {
                    delItems = delItems?.Select(i => new ApplicationUserRole { UserId = i.UserId, RoleId = i.RoleId }),
                    addItems = addItems?.Select(i => new ApplicationUserRole { UserId = i.UserId, RoleId = i.RoleId })
                },
            "updateUserRoles");

            result = updateResult["updateUserRoles"]?.ToObject<int?>() ?? 0;
        }
        catch (Exception ex) { throw; }
        return result;
    }

    /// <summary>
    /// Reads the page tree and the per-user allow flags in one request, unwrapping each connection
    /// with GetItems. A field absent from the data replaces its empty default with null, so either
    /// tuple member can be null.
    /// </summary>
    public static async Task<(IEnumerable<Page>? pages, IEnumerable<UserPage>? userPages)> GetUserPageMgtItems(this GraphQLClient client, string userId, string appId = "Default")
    {
        IEnumerable<Page>? pages = Enumerable.Empty<Page>();
        IEnumerable<UserPage>? items = Enumerable.Empty<UserPage>();
        try
        {
            string q = @"query userPageMgt($appId:String $userId:String){
userPages(appId:$appId){nodes{appId pageId parentPageId pageName isFolder glyph webIcon sortOrder used isPublic parentPage{appId pageId}}}
userPagesById(appId:$appId userId:$userId){nodes{userId appId pageId isAllowed}}}";

            var data = await client.SendMutationAsync(q, new { appId, userId }, "userPageMgt");

            pages = data["userPages"]?.ToObject<PaginationConnection<Page>?>()?.GetItems();
            items = data["userPagesById"]?.ToObject<PaginationConnection<UserPage>?>()?.GetItems();
        }
        catch (Exception ex) { throw; }
        return (pages, items);
    }
    /// <summary>
    /// Mirrors GetUserPageMgtItems with rolePagesById; the page list uses the same userPages
    /// selection.
    /// </summary>
    public static async Task<(IEnumerable<Page>? pages, IEnumerable<RolePage>? rolePages)> GetRolePageMgtItems(this GraphQLClient client, string roleId, string appId = "Default")
    {
        IEnumerable<Page>? pages = Enumerable.Empty<Page>();
        IEnumerable<RolePage>? items = Enumerable.Empty<RolePage>();
        try
        {
            string q = @"query rolePageMgt($appId:String $roleId:String){
userPages(appId:$appId){nodes{appId pageId parentPageId pageName isFolder glyph webIcon sortOrder used isPublic parentPage{appId pageId}}}
rolePagesById(appId:$appId roleId:$roleId){nodes{roleId appId pageId isAllowed}}}";

            var data = await client.SendMutationAsync(q, new { appId, roleId }, "rolePageMgt");

            pages = data["userPages"]?.ToObject<PaginationConnection<Page>?>()?.GetItems();
            items = data["rolePagesById"]?.ToObject<PaginationConnection<RolePage>?>()?.GetItems();
        }
        catch (Exception ex) { throw; }
        return (pages, items);
    }

    /// <summary>
    /// delItems are claim Ids to delete. addItems are copied without their Id. The response is
    /// discarded, so finishing without an exception is the only sign of success.
    /// </summary>
    public static async Task UpdateRoleClaims(this GraphQLClient client, IEnumerable<int>? delItems = null, IEnumerable<RoleClaim>? addItems = null)
    {
        try
        {
            string q = @"mutation updateRoleClaims($delItems:[Int!] $roleClaims:[RoleClaimInput]){
deleteRoleClaims(ids:$delItems) updateRoleClaims(roleClaims:$roleClaims)}";
            await client.SendMutationAsync(q, new { delItems, roleClaims = addItems?.Select(i => new ApplicationRoleClaim
            {
                RoleId = i.RoleId
                ,ClaimType = i.ClaimType
                ,ClaimValue = i.ClaimValue
                ,Description = i.Description
                ,Group = i.Group
            })}, "updateRoleClaims");
        }
        catch
        {
            throw;
        }
    }
    /// <summary>
    /// Sends only the UserId, ClaimType and ClaimValue of each UserClaim.
    /// </summary>
    public static async Task UpdateUserClaims(this GraphQLClient client, IEnumerable<int>? delItems = null, IEnumerable<UserClaim>? addItems = null)
    {
        try
        {
            string q = @"mutation updateUserClaims($delItems:[Int!] $userClaims:[UserClaimInput]){
deleteUserClaims(ids:$delItems) updateUserClaims(userClaims:$userClaims)}";
            await client.SendMutationAsync(q, new { delItems, userClaims = addItems?.Select(i => new ApplicationUserClaim
            {
                UserId = i.UserId
                ,ClaimType = i.ClaimType
                ,ClaimValue = i.ClaimValue
            })}, "updateUserClaims");
        }
        catch
        {
            throw;
        }
    }
}
