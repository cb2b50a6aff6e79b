/*
 * Edits which users belong to which roles as a grid of checkboxes, using a GraphQL client for the
 * "identity" service. Load fetches roles, non-deleted users and user-role pairs in one request,
 * then gives each role one UserRoleCheck per user, with Used set where a pair exists. Save takes
 * the changed checks from the changed roles, splits them by Used into removals and additions,
 * sends both through UpdateUserRoles and reloads. Check and ReverseCheck act only on
 * SelectedUserRoles, and the size of that collection also enables or disables both commands.
 */
using VagabondK.App;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;

using Talletro.Shared;
using Talletro.Shared.Models;
using Talletro.Client;
using Talletro.Identity.Client.Models;
using Talletro.Identity.Client.Extensions;
using Talletro.Shared.Extensions;
using System.Linq.Expressions;

namespace Talletro.Identity.Client.ViewModels
{
    public class RoleWithPages : Role
    {
        public ModelCollection<RolePage> RolePages { get => Get<ModelCollection<RolePage>>(); set => Set(value); }
    }

    [ViewModel]
    public class RoleUserMgt : NotifyPropertyChangeObject, INotifyLoaded
    {
        IMessageBox _MessageBox;
        IDialog _Dialog;
        IFocusHandler _FocusHandler;
        IViewValidator _ViewValidator;

        public RoleUserMgt(IGraphQLClientFactory graphQLClientFactory, IMessageBox messageBox, IDialog dialog, IFocusHandler focusHandler, IViewValidator viewValidator)
        {
            GraphQLClient = new GraphQLClient() { Client = graphQLClientFactory.CreateGraphQLClient("identity") };
            _MessageBox = messageBox;
            _Dialog = dialog;
            _FocusHandler = focusHandler;
            _ViewValidator = viewValidator;

            // Both can-execute predicates read SelectedUserRoles.Count, so they are re-queried on
            // every change to the selection.
            SelectedUserRoles.CollectionChanged += (sender, args) =>
            {
                CheckCommand?.RaiseCanExecuteChanged();
                ReverseCheckCommand?.RaiseCanExecuteChanged();
            };
        }

        public GraphQLClient GraphQLClient { get => Get<GraphQLClient>(); set => Set(value); }
        public ModelCollection<RoleWithUsers> Roles { get => Get<ModelCollection<RoleWithUsers>>(); set => Set(value); }
        public RoleWithUsers CurrentRole { get => Get<RoleWithUsers>(); set => Set(value); }

        /// <summary>
        /// The collection is created on first read, so the constructor's handler is attached to
        /// this instance; a collection assigned later through the setter would not have that
        /// handler.
        /// </summary>
        public ObservableCollection<UserRoleCheck> SelectedUserRoles { get => Get(() => new ObservableCollection<UserRoleCheck>()); set => Set(value); }
        public string CurrentFieldName { get => Get<string>(); set => Set(value); }

        #region RelayCommand
        public InstantCommand LoadCommand => GetCommand(Load);
        public InstantCommand SaveCommand => GetCommand(Save);
        public InstantCommand<bool?> CheckCommand => GetCommand<bool?>(Check, (value) => SelectedUserRoles?.Count > 0);

        public InstantCommand ReverseCheckCommand => GetCommand(ReverseCheck, () => SelectedUserRoles?.Count > 0);
        #endregion //RelayCommand

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // When a role becomes current, focus moves to the "Roles" target and the active field
            // becomes the Used checkbox column.
            if (e.PropertyName == "CurrentRole" && CurrentRole is not null)
            {
                _FocusHandler.Focus("Roles");
                CurrentFieldName = "Used";
            }
        }

        public void OnLoaded()
        {
            Load();
        }

        async void Load()
        {
            var results = await GraphQLClient.GetItems(
                new TalletroGraphQLPaginationContext<RoleWithUsers>().SetName("Role".ToPluralize().ToCamelCase()).OrderBy(new SortInput("Id")),
                new TalletroGraphQLPaginationContext<User>().Where(i => i.IsDeleted == false).OrderBy(new SortInput("UserName")),
                new TalletroGraphQLPaginationContext<UserRole>().SetSelect(ur => new { UserId = ur.UserId, RoleId = ur.RoleId })
            );

            ModelCollection<RoleWithUsers> roles = results.GetItems<RoleWithUsers>();
            ModelCollection<User> users = results.GetItems<User>();
            ModelCollection<UserRole> userRoles = results.GetItems<UserRole>();

            // Tracing is off while UserRoles is filled in, so that building the check lists is not
            // recorded as an edit and later GetChanges calls report only what the user changed.
            roles.UseTraceDataChanges(false);
            foreach (var role in roles)
            {
                // With 3 roles and 4 users this builds 12 checks, and each role gets its own clone
                // of every user; SingleOrDefault throws if the same role and user pair comes back
                // twice.
                role.UserRoles = users.Select(u => new UserRoleCheck
                {
                    UserId = u.Id,
                    RoleId = role.Id,
                    User = u.Clone(),
                    Used = userRoles.SingleOrDefault(i => i.RoleId == role.Id && i.UserId == u.Id) is not null,
                }).ToModelCollection();
            }
            roles.UseTraceDataChanges(true);
            Roles = roles;
        }

        async void Save()
        {
            if (!_ViewValidator.DoValidate()) return;
            var changes = Roles?.GetChanges();
            // Nothing is sent if no role has changes or the answer is anything but Yes.
            if (changes?.Any() == true && await _MessageBox.Question("Save?".ToMsg("저장하시겠습니까?")) == MessageBoxResult.Yes)
            {
                // Example: unchecking user X in role A and checking X in role B yields one removal
                // and one addition; these queries are lazy and are evaluated when UpdateUserRoles
                // enumerates them.
                IEnumerable<UserRoleCheck> userRoles = changes.SelectMany(i => i.UserRoles.GetChanges());
                IEnumerable<UserRole> deletedUserRoles = userRoles.Where(i => !i.Used);
                IEnumerable<UserRole> newUserRoles = userRoles.Where(i => i.Used);
                await GraphQLClient.UpdateUserRoles(deletedUserRoles, newUserRoles);
                // Reloading rebuilds every check from the server and starts tracing from a clean
                // state.
                Load();
            }
        }

        void Check(bool? value)
        {
            foreach (var userRole in SelectedUserRoles)
            {
                // A null argument clears every selected check.
                userRole.Used = value ?? false;
            }
        }

        void ReverseCheck()
        {
            foreach (var userRole in SelectedUserRoles)
            {
                // Each check is flipped on its own, so a mixed selection stays mixed but inverted.
                userRole.Used = !userRole.Used;
            }
        }
    }

    public class RoleWithUsers : Role
    {
        public ModelCollection<UserRoleCheck> UserRoles { get => Get<ModelCollection<UserRoleCheck>>(); set => Set(value); }
    }

    /// <summary>
    /// Deriving from UserRole lets the changed checks be passed to UpdateUserRoles as UserRole
    /// values without conversion.
    /// </summary>
    public class UserRoleCheck : UserRole
    {
        [DisplayName("선택")]
        public bool Used { get => Get(false); set => Set(value); }
    }
}
