/*
 * View model for editing the role list in a grid. Roles adapts a list loaded from the identity
 * GraphQL service and sorted by Id. Save validates the view, asks for confirmation only when there
 * are added, modified or deleted rows, sends those changes with UpdateRoles and then reloads.
 * Adding a row moves focus to the grid's Name column. Removing is blocked while the selection
 * includes any of four fixed role ids.
 */
using System;
using System.Linq;
using VagabondK.App;
using Talletro.Client;
using Talletro.Identity.Client.Models;
using Talletro.Shared;
using Talletro.Shared.Models;
using Talletro.Identity.Client.Extensions;

namespace Talletro.Identity.Client.ViewModels
{
    [ViewModel]
    public class RoleMgt : NotifyPropertyChangeObject, INotifyLoaded
    {
        IMessageBox _MessageBox;
        IDialog _Dialog;
        IFocusHandler _FocusHandler;
        IViewValidator _ViewValidator;

        public RoleMgt(IGraphQLClientFactory graphQLClientFactory, IMessageBox messageBox, IDialog dialog, IFocusHandler focusHandler, IViewValidator viewValidator)
        {
            GraphQLClient = new GraphQLClient() { Client = graphQLClientFactory.CreateGraphQLClient("identity") };
            _MessageBox = messageBox;
            _Dialog = dialog;
            _FocusHandler = focusHandler;
            _ViewValidator = viewValidator;

            // Runs after a row is added, so the user can type the new role's name right away.
            Roles.OnAddedDelegate = (role) =>
            {
                _FocusHandler.Focus("Roles");
                Roles.CurrentFieldName = nameof(Role.Name);
            };

            // Returns false if any selected role has one of these fixed ids, so a mixed selection
            // cannot be removed at all. An empty selection returns true.
            Roles.CanRemoveDelegate = () => !Roles.SelectedItems.Where(r => 
                r.Id == "ffffffff-ffff-ffff-ffff-ffffffffffff" ||
                r.Id == "aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaaa" ||
                r.Id == "11111111-1111-1111-1111-111111111111" ||
                r.Id == "00000000-0000-0000-0000-000000000000"
                ).Any();
        }

        public GraphQLClient GraphQLClient { get => Get<GraphQLClient>(); set => Set(value); }
        public ModelAdaptor<Role> Roles { get => Get(() => new ModelAdaptor<Role>()); set => Set(value); }

        public InstantCommand LoadCommand => GetCommand(Load);
        public InstantCommand SaveCommand => GetCommand(Save);

        public void OnLoaded() 
        {
            Load();
        }

        /// <summary>
        /// Replaces ItemsSource with a fresh query result, which drops any unsaved edits. It runs
        /// on load, from LoadCommand and after Save.
        /// </summary>
        async void Load()
        {
            Roles.ItemsSource = await GraphQLClient.GetItems<Role>()
                .OrderBy(new SortInput(nameof(Role.Id)))
                .Select();
        }

        async void Save()
        {
            if (!_ViewValidator.DoValidate())
            {
                return;
            }

            // The null-conditionals count a missing ItemsSource or change set as zero, so no
            // question is asked. For example, one edited row gives a count of 1 and the question
            // is shown.
            if ((Roles.ItemsSource?.GetChanges(ModelState.Added | ModelState.Modified | ModelState.Deleted)?.Count() ?? 0) > 0 &&
                await _MessageBox.Question("Save?".ToMsg("저장하시겠습니까?")) == MessageBoxResult.Yes)
            {
                // The change set is computed again here instead of reusing the one counted above.
                await GraphQLClient.UpdateRoles(Roles.ItemsSource.GetChanges(ModelState.Added | ModelState.Modified | ModelState.Deleted));
                // Reloads so the grid shows the rows as the server now holds them.
                Load();
            }
        }
    }
}
