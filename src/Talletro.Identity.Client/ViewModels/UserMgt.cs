/*
 * Maintains the user list through a ModelAdaptor over a GraphQL client for the "identity" service.
 * Load queries users ordered by UserName and includes deleted users only when ShowDeletedUser is
 * set; changing that flag triggers a reload. Removing rows marks them IsDeleted before taking them
 * out of ItemsSource. Save sends the tracked changes through UpdateUsers, shows any passwords it
 * returns and reloads. ResetPassword forces new passwords for the selected users and lists them by
 * user name; it is disabled while any selected user has unsaved changes.
 */
using VagabondK.App;
using System;
using System.Collections.Generic;
using System.Linq;

using Talletro.Client;
using Talletro.Shared;
using Talletro.Shared.Models;
using System.Linq.Expressions;
using Talletro.Identity.Client.Models;
using System.ComponentModel;
using Talletro.Identity.Client.Extensions;
using Talletro.Shared.Extensions;
using Talletro.Shared.Graphql;

namespace Talletro.Identity.Client.ViewModels
{
    [ViewModel]
    public class UserMgt : NotifyPropertyChangeObject, INotifyLoaded
    {
        IMessageBox _MessageBox;
        IDialog _Dialog;
        IFocusHandler _FocusHandler;
        IViewValidator _ViewValidator;

        public UserMgt(IGraphQLClientFactory graphQLClientFactory, IMessageBox messageBox, IDialog dialog, IFocusHandler focusHandler, IViewValidator viewValidator)
        {
            GraphQLClient = new GraphQLClient() { Client = graphQLClientFactory.CreateGraphQLClient("identity") };
            _MessageBox = messageBox;
            _Dialog = dialog;
            _FocusHandler = focusHandler;
            _ViewValidator = viewValidator;

            // New rows start active and with the email already confirmed.
            Users.OnNewItemDelegate = () => new User { IsActive = true, EmailConfirmed = true };
            Users.OnAddedDelegate = user =>
            {
                _FocusHandler.Focus("Users");
                Users.CurrentFieldName = nameof(User.UserName);
            };

            Users.OnRemoveDelegate = () =>
            {
                if (Users.ItemsSource is not null)
                {
                    // Every selected user is flagged as deleted; the array snapshot below lets
                    // rows be removed from ItemsSource without iterating a sequence that the
                    // removal may change.
                    foreach (var user in Users.SelectedItems)
                    {
                        user.IsDeleted = true;
                    }
                    var selectedUsers = Users.SelectedItems.ToArray();
                    if (selectedUsers.Length != 0)
                    {
                        foreach (var user in selectedUsers)
                        {
                            Users.ItemsSource.Remove(user);
                        }
                        return;
                    }
                    // Reached only when nothing is selected, so the current row alone is flagged
                    // and removed.
                    if (Users.CurrentItem is not null)
                    {
                        Users.CurrentItem.IsDeleted = true;
                        Users.ItemsSource.Remove(Users.CurrentItem);
                    }
                }
            };

            // Whether a reset is allowed depends on the selection, so the command is re-queried
            // whenever the selection changes.
            Users.SelectedItemsChanged += (sender, arg) =>
            {
                ResetPasswordCommand?.RaiseCanExecuteChanged();
            };
        }

        public GraphQLClient GraphQLClient { get => Get<GraphQLClient>(); set => Set(value); }
        public bool ShowDeletedUser { get => Get<bool>(); set => Set(value); }
        public ModelAdaptor<User> Users { get => Get(() => new ModelAdaptor<User>()); set => Set(value); }

        #region RelayCommand
        public InstantCommand LoadCommand => GetCommand(Load);
        public InstantCommand SaveCommand => GetCommand(Save);
        public InstantCommand ResetPasswordCommand => GetCommand(ResetPassword, CanResetPassword);

        #endregion RelayCommand

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.PropertyName == nameof(ShowDeletedUser))
            {
                Load();
            }

        }

        public void OnLoaded()
        {
            Load();
        }

        async void Load()
        {
            // When ShowDeletedUser is true, null is passed in place of the IsDeleted filter.
            Users.ItemsSource = await GraphQLClient.GetItems<User>()
                .Where(ShowDeletedUser ? null :u => u.IsDeleted == false)
                .OrderBy(new SortInput(nameof(User.UserName)))
                .Select();
        }
        
        async void Save()
        {
            if (!_ViewValidator.DoValidate()) return;
            // The pattern fails when ItemsSource or GetChanges is null, so in that case no
            // question is asked and nothing is saved.
            if (Users.ItemsSource?.GetChanges()?.Count() is > 0 && await _MessageBox.Question("Save?".ToMsg("저장하시겠습니까?")) == MessageBoxResult.Yes)
            {
                // The dictionary returned by UpdateUsers goes straight to ShowPasswords, which
                // prints it as key: value lines.
                await ShowPasswords(await GraphQLClient.UpdateUsers(Users.ItemsSource.GetChanges()));
                Load();
            }
        }
        async void ResetPassword()
        {
            if (!_ViewValidator.DoValidate()) return;
            if (await _MessageBox.Question("ResetPassword?".ToMsg("비밀번호를 초기화 하시겠습니까?")) == MessageBoxResult.Yes)
            {
                // The selection is copied before any await, so the ids sent and the names shown
                // come from the same users.
                var users = Users.SelectedItems.ToArray();
                var passwords = await GraphQLClient.ForceResetPassword(users.Select(i => i.Id));
                // Only users whose Id has a returned password are listed; ToDictionary throws if
                // two of them share a UserName.
                await ShowPasswords(users.Where(i => passwords.ContainsKey(i.Id)).ToDictionary(i => i.UserName, i => passwords[i.Id]));
            }
        }
        async Task ShowPasswords(Dictionary<string, string> passwords)
        {
            // An empty dictionary shows nothing; otherwise a header line comes first, followed by
            // one "key: value" line per entry.
            if (passwords.Count > 0)
                await _MessageBox.Show(string.Join(Environment.NewLine, passwords.Select(p => $"{p.Key}: {p.Value}").Prepend("TemporaryPassword".ToMsg("임시 비밀번호"))));
        }
        bool CanResetPassword()
        {
            // Example: a selection that includes one Changed user disables the reset, while an
            // empty selection leaves it enabled, because Any() is false and false == false is
            // true.
            return Users.SelectedItems.Where(i => i.ModelState == ModelState.Changed).Any() == false;
        }
    }
}
