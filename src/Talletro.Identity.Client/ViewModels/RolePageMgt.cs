/*
 * View model for granting roles access to the pages of one app. Loading starts with the used app
 * definitions from the "biz" service. Changing the current app reloads the roles from the
 * "identity" service and that app's pages and stored role-page rows from "biz". Each role then
 * gets one row per page, carrying the stored IsAllowed value or null. The single GraphQLClient
 * wrapper is pointed at whichever service the next call needs, so every query sets Client first.
 * Save splits changed rows into deletes and updates, and Check and ReverseCheck edit IsAllowed on
 * the selected rows.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using VagabondK.App;
using Talletro.Client;
using Talletro.Identity.Client.Models;
using Talletro.Shared;
using Talletro.Shared.Models;
using Talletro.Identity.Client.Extensions;
using GraphQL.Client.Abstractions;
using Talletro.Shared.Extensions;

namespace Talletro.Identity.Client.ViewModels
{
    [ViewModel]
    public class RolePageMgt : NotifyPropertyChangeObject, INotifyLoaded
    {
        IGraphQLClient _BizGraphQLClient;
        IGraphQLClient _IdentityGraphQLClient;
        IMessageBox _MessageBox;
        IDialog _Dialog;
        IFocusHandler _FocusHandler;
        IViewValidator _ViewValidator;

        public RolePageMgt(IGraphQLClientFactory graphQLClientFactory, IMessageBox messageBox, IDialog dialog, IFocusHandler focusHandler, IViewValidator viewValidator)
        {
            _BizGraphQLClient = graphQLClientFactory.CreateGraphQLClient("biz");
            _IdentityGraphQLClient = graphQLClientFactory.CreateGraphQLClient("identity");
            _MessageBox = messageBox;
            _Dialog = dialog;
            _FocusHandler = focusHandler;
            _ViewValidator = viewValidator;

            // Check and ReverseCheck are enabled only while rows are selected, so they must
            // re-query CanExecute whenever the selection changes.
            SelectedRolePages.CollectionChanged += (sender, args) =>
            {
                CheckCommand?.RaiseCanExecuteChanged();
                ReverseCheckCommand?.RaiseCanExecuteChanged();
            };

            // Every change of the current app triggers a full Load, including the change that
            // LoadAppDefinitions makes.
            AppDefinitions.CurrentItemChanged += (sender, e) => Load();
        }

        /// <summary>
        /// The wrapper starts with no Client. LoadAppDefinitions, Load and Save each assign one
        /// before querying.
        /// </summary>
        public GraphQLClient GraphQLClient { get => Get(() => new GraphQLClient()); set => Set(value); }
        public ModelAdaptor<AppDefinition> AppDefinitions { get => Get(() => new ModelAdaptor<AppDefinition>()); set => Set(value); }
        public ModelCollection<RoleWithPages> Roles { get => Get<ModelCollection<RoleWithPages>>(); set => Set(value); }
        public RoleWithPages CurrentRole { get => Get<RoleWithPages>(); set => Set(value); }
        public ObservableCollection<RolePage> SelectedRolePages { get => Get(() => new ObservableCollection<RolePage>()); set => Set(value); }
        public string CurrentFieldName { get => Get<string>(); set => Set(value); }

        public InstantCommand LoadCommand => GetCommand(Load);
        public InstantCommand SaveCommand => GetCommand(Save);
        public InstantCommand<bool?> CheckCommand => GetCommand<bool?>(Check, (value) => SelectedRolePages?.Count > 0);
        public InstantCommand ReverseCheckCommand => GetCommand(ReverseCheck, () => SelectedRolePages?.Count > 0);

        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // Selecting a role moves focus to the grid and its IsAllowed column. A null role does
            // nothing.
            if (e.PropertyName == nameof(CurrentRole) && CurrentRole != null)
            {
                _FocusHandler.Focus("Roles");
                CurrentFieldName = nameof(RolePage.IsAllowed);
            }
        }

        public void OnLoaded() 
        {
            LoadAppDefinitions();
        }

        async void LoadAppDefinitions()
        {
            // The previous app is remembered so a reload keeps the same selection while that AppId
            // still exists. Otherwise the first app is chosen, and an empty list leaves
            // CurrentItem as it was.
            var lastApp = AppDefinitions.CurrentItem;
            GraphQLClient.Client = _BizGraphQLClient;
            AppDefinitions.ItemsSource = await GraphQLClient.GetItems<AppDefinition>()
                .Where(a => a.Used == true)
                .OrderBy(new SortInput(nameof(AppDefinition.SortOrder)), new SortInput(nameof(AppDefinition.AppId)))
                .Select();

            // SingleOrDefault throws if two loaded apps share the AppId.
            var app = AppDefinitions.ItemsSource?.SingleOrDefault(a => a.AppId == lastApp?.AppId);
            if (app != null)
            {
                AppDefinitions.CurrentItem = app;
            }
            else
            {
                var appDefinition = AppDefinitions.ItemsSource?.FirstOrDefault();
                if (appDefinition != null)
                {
                    AppDefinitions.CurrentItem = appDefinition;
                }
            }
        }

        async void Load()
        {
            // Without a current app there is nothing to filter pages by.
            if (AppDefinitions.CurrentItem == null) return;

            GraphQLClient.Client = _IdentityGraphQLClient;
            // The query name is derived from the name Role rather than from RoleWithPages.
            var roles = await GraphQLClient.GetItems<RoleWithPages>()
                .SetName(nameof(Role).ToPluralize().ToCamelCase())
                .Select();

            GraphQLClient.Client = _BizGraphQLClient;
            // One request fetches two lists: the current app's pages, and the stored role-page
            // rows for that app through allRolePages with an appId variable.
            var paginationItems = await GraphQLClient.GetItems(new TalletroGraphQLPaginationContext<Page>()
                .Where(i => i.AppId == AppDefinitions.CurrentItem.AppId),

                new TalletroGraphQLPaginationContext<RolePage>()
                .SetName("allRolePages")
                .AddVariable("AppId".ToCamelCase(), AppDefinitions.CurrentItem.AppId));

            var pages = paginationItems.GetItems<Page>();
            var rolePages = paginationItems.GetItems<RolePage>();

            // Tracking is off while each role's RolePages is filled and on again before Roles is
            // assigned. This keeps the assignments made here apart from later edits that Save
            // reads through GetChanges.
            roles.UseTraceDataChanges(false);
            foreach (var role in roles)
            {
                // One row per page for each role, so 3 roles and 4 pages give 12 rows. IsAllowed
                // comes from the matching stored row, or is null when none exists.
                role.RolePages = pages.Select(p => new RolePage()
                {
                    RoleId = role.Id,
                    AppId = p.AppId,
                    PageId = p.PageId,
                    Page = p.Clone(),
                    IsAllowed = rolePages.SingleOrDefault(r => r.RoleId == role.Id && r.AppId == p.AppId && r.PageId == p.PageId)?.IsAllowed
                }).ToModelCollection(false);
            }
            roles.UseTraceDataChanges(true);

            Roles = roles;
        }

        async void Save()
        {
            if (!_ViewValidator.DoValidate())
            {
                return;
            }

            // This selects the changed roles. The rows actually saved are the changed RolePages
            // inside those roles.
            var items = Roles?.GetChanges(ModelState.Added | ModelState.Modified | ModelState.Deleted);
            if ((items != null && items.Any()) && 
                await _MessageBox.Question("Save?".ToMsg("저장하시겠습니까?")) == MessageBoxResult.Yes)
            {
                var rolePages = items.SelectMany(i => i.RolePages.GetChanges(ModelState.Added | ModelState.Modified | ModelState.Deleted));
                var mutationBag = new GraphQLMutationBag();
                // A null IsAllowed marks a row with no stored entry, so such rows are deleted.
                // Rows set to true or false are written as updates.
                mutationBag.DeleteItems(rolePages.Where(i => !i.IsAllowed.HasValue));
                mutationBag.UpdateItems(rolePages.Where(i => i.IsAllowed.HasValue));

                // Role-page rows are saved through the biz service, so the client is switched back
                // to it after Load pointed it at identity.
                GraphQLClient.Client = _BizGraphQLClient;
                await GraphQLClient.SaveItems(mutationBag);
                Load();
            }
        }

        /// <summary>
        /// Sets the same value on every selected row. Null clears the choice, which Save then turns
        /// into a delete.
        /// </summary>
        void Check(bool? value) 
        {
            foreach (var selectedRolePage in SelectedRolePages)
            {
                selectedRolePage.IsAllowed = value;
            }
        }

        void ReverseCheck()
        {
            foreach (var rp in SelectedRolePages)
            {
                var value = rp.IsAllowed;
                // Flips true and false but leaves null rows null: true becomes false, and null
                // stays null.
                rp.IsAllowed = value == null ? null : !value;
            }
        }
    }
}
