/*
 * Edits which roles each user holds, using one identity GraphQL client fixed in the constructor.
 * OnLoaded calls Load, which fetches roles, non-deleted users and all user-role pairs in one
 * request and gives every user one UserRoleCheck per role. Check and ReverseCheck change the
 * selected checks, and Save splits changed checks into role removals and additions, sends them
 * through UpdateUserRoles and reloads.
 */
using System;
using System.Linq;
using VagabondK.App;
using System.Collections.ObjectModel;
using System.ComponentModel;
using GraphQL.Client.Abstractions;
using System.ComponentModel.DataAnnotations;
using Talletro.Shared.Models;
using System.Linq.Expressions;
using Talletro.Shared;
using Talletro.Client;
using Talletro.Identity.Client.Extensions;
using Talletro.Identity.Client.Models;
using Talletro.Shared.Graphql;

// 아래의 주석은 사이드이펙트가 되어 다른 파일 업데이트시 문제가 될수 있다. 신중하게 및 다른 화면에 영향 없음을 확인하고 적용할것
#nullable disable warnings

namespace Talletro.Identity.Client.ViewModels
{
    [ViewModel]
    public class UserRoleMgt : NotifyPropertyChangeObject, INotifyLoaded
    {
        IMessageBox _MessageBox;
        IDialog _Dialog;
        IFocusHandler _FocusHandler;
        IViewValidator _ViewValidator;

        public UserRoleMgt(IGraphQLClientFactory graphQLClientFactory, IMessageBox messageBox, IDialog dialog, IFocusHandler focusHandler, IViewValidator viewValidator)
        {
            GraphQLClient = new GraphQLClient() { Client = graphQLClientFactory.CreateGraphQLClient("identity") };
            _MessageBox = messageBox;
            _Dialog = dialog;
            _FocusHandler = focusHandler;
            _ViewValidator = viewValidator;
            // Keeps the selection commands' enabled state in step with whether any check is
            // selected.
            SelectedUserRoles.CollectionChanged += (sender, args) =>
            {
                CheckCommand?.RaiseCanExecuteChanged();
                ReverseCheckCommand?.RaiseCanExecuteChanged();
            };

        }


        public GraphQLClient GraphQLClient { get => Get<GraphQLClient>(); set => Set(value); }

        public ModelCollection<UserWithRoles> Users { get => Get<ModelCollection<UserWithRoles>>(); set => Set(value); }

        public UserWithRoles CurrentUser { get => Get<UserWithRoles>(); set => Set(value); }

        public ObservableCollection<UserRoleCheck> SelectedUserRoles { get => Get(() => new ObservableCollection<UserRoleCheck>()); set => Set(value); }
        //어떤 컬럼의 eidtStart를 발생시킬것인가.
        public string CurrentFieldName { get => Get<string>(); set => Set(value); }

        public InstantCommand LoadCommand => GetCommand(Load);

        public InstantCommand SaveCommand => GetCommand(Save);

        public InstantCommand<bool?> CheckCommand => GetCommand<bool?>(Check, value => SelectedUserRoles?.Count > 0);

        public InstantCommand ReverseCheckCommand => GetCommand(ReverseCheck, () => SelectedUserRoles?.Count > 0);

        /// <summary>
        /// A newly current user moves focus to the Users grid and makes the Used column the edit
        /// target.
        /// </summary>
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.PropertyName == nameof(CurrentUser) && CurrentUser != null)
            {
                _FocusHandler.Focus("Users");
                CurrentFieldName = "Used";
            }
        }

        public void OnLoaded()
        {
            Load();
        }

        async void Load()
        {
            // Roles sorted by Id and users by UserName set the grid's order; user-role pairs are
            // fetched with only their two ids, since only their existence is used.
            var response = await GraphQLClient.GetItems(
                new TalletroGraphQLPaginationContext<Role>().OrderBy(new SortInput("Id")),
                new TalletroGraphQLPaginationContext<UserWithRoles>()
                                        .SetName("users")
                                        .OrderBy(new SortInput("UserName"))
                                        .Where(i => i.IsDeleted == false),
                new TalletroGraphQLPaginationContext<UserRole>()
                                        .SetSelect(ur => new { ur.UserId, ur.RoleId })
                );
            var roles = response.GetItems<Role>();
            var users = response.GetItems<UserWithRoles>();
            var userRoles = response.GetItems<UserRole>();

            // Tracking is paused while the checks are built so construction is not recorded as
            // edits, and resumed before Users is published.
            users.UseTraceDataChanges(false);
            foreach (var user in users)
            {
                // One check per role for each user, Used when a matching pair exists. Example:
                // roles Admin and Guest with only the pair (u1, Admin) give u1 Admin checked and
                // Guest unchecked. SingleOrDefault throws if the same pair comes back twice.
                user.UserRoles = roles.Select(role => new UserRoleCheck
                {
                    RoleId = role.Id,
                    UserId = user.Id,
                    Role = role.Clone(),
                    Used = userRoles.SingleOrDefault(i => i.RoleId == role.Id && i.UserId == user.Id) != null,
                }).ToModelCollection();
            }
            users.UseTraceDataChanges(true);

            Users = users;
        }

        async void Save()
        {
            if (_ViewValidator.DoValidate() == false)
                return;

            var changedUsers = Users?.GetChanges(ModelState.Modified | ModelState.Added | ModelState.Deleted);
            // No question and no save unless some user is tracked as changed.
            var questionResult = changedUsers != null && changedUsers.Any() && await _MessageBox.Question("Save?".ToMsg("저장하시겠습니까?")) == MessageBoxResult.Yes;
            if (questionResult)
            {
                var changedUserRoles = changedUsers.SelectMany(i => i.UserRoles.GetChanges());
                // These deferred queries run when UpdateUserRoles enumerates them: a changed check
                // now unchecked is a removal, a checked one an addition.
                var deletedUserRoles = changedUserRoles.Where(i => i.Used == false);
                var addedUserRoles = changedUserRoles.Where(i => i.Used == true);


                await GraphQLClient.UpdateUserRoles(deletedUserRoles, addedUserRoles);
                // Reloading rebuilds every check from the server state after the update.
                Load();
            }

        }

        void Check(bool? value)
        {
            foreach (var item in SelectedUserRoles)
                item.Used = value ?? false;
        }

        void ReverseCheck()
        {
            foreach (var item in SelectedUserRoles)
                item.Used = !item.Used;
        }
    }

    /// <summary>
    /// User record plus the UserRoles checks that Load assigns for each user.
    /// </summary>
    public class UserWithRoles : Identity.Client.Models.User
    {
        public Talletro.Shared.Models.ModelCollection<UserRoleCheck> UserRoles { get => Get<ModelCollection<UserRoleCheck>>(); set => Set(value); }
    }
}
