/*
 * Edits, per user, which pages of the selected app are allowed, reading users from the identity
 * GraphQL endpoint and apps, pages and stored permissions from the biz endpoint. OnLoaded loads
 * the used apps and picks one, and changing the current app runs Load, which builds one UserPage
 * per page for every user. Check and ReverseCheck change the selected rows, and Save sends changed
 * rows to the biz endpoint and reloads. Both endpoints share one GraphQLClient, so its Client is
 * reassigned before each request.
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
using Talletro.Shared.Graphql;
using Talletro.Identity.Client.Models;

// 아래의 주석은 사이드이펙트가 되어 다른 파일 업데이트시 문제가 될수 있다. 신중하게 및 다른 화면에 영향 없음을 확인하고 적용할것
#nullable disable warnings

namespace Talletro.Identity.Client.ViewModels
{
    [ViewModel]
    public class UserPageMgt : NotifyPropertyChangeObject, INotifyLoaded
    {
        IGraphQLClient _BizGraphQLClient;
        IGraphQLClient _IdentityGraphQLClient;
        IMessageBox _MessageBox;
        IDialog _Dialog;
        IFocusHandler _FocusHandler;
        IViewValidator _ViewValidator;

        public UserPageMgt(IGraphQLClientFactory graphQLClientFactory, IMessageBox messageBox, IDialog dialog, IFocusHandler focusHandler, IViewValidator viewValidator)
        {
            _BizGraphQLClient = graphQLClientFactory.CreateGraphQLClient("biz");
            _IdentityGraphQLClient = graphQLClientFactory.CreateGraphQLClient("identity");
            _MessageBox = messageBox;
            _Dialog = dialog;
            _FocusHandler = focusHandler;
            _ViewValidator = viewValidator;
            // Check and ReverseCheck are enabled only while rows are selected, so their
            // can-execute state is refreshed on every selection change.
            SelectedUserPages.CollectionChanged += (sender, args) =>
            {
                CheckCommand?.RaiseCanExecuteChanged();
                ReverseCheckCommand?.RaiseCanExecuteChanged();
            };
            // A change of the selected app, including the one made by LoadAppDefinitions, rebuilds
            // the grid for that app.
            AppDefinitions.CurrentItemChanged += (sender, e) =>
            {
                Load();
            };
    
        }

        /// <summary>
        /// Created on first access and reused for all requests here, so Client must be set before
        /// each one.
        /// </summary>
        public GraphQLClient GraphQLClient { get => Get(() => new GraphQLClient()); set => Set(value); }

        public Talletro.Client.ModelAdaptor<AppDefinition> AppDefinitions { get => Get(() => new Talletro.Client.ModelAdaptor<AppDefinition>()); set => Set(value); }

        public ModelCollection<UserWithPages> Users { get => Get<ModelCollection<UserWithPages>>(); set => Set(value); }

        public UserWithPages CurrentUser { get => Get<UserWithPages>(); set => Set(value); }

        public ObservableCollection<UserPage> SelectedUserPages { get => Get(() => new ObservableCollection<UserPage>()); set => Set(value); }
        //어떤 컬럼의 eidtStart를 발생시킬것인가.
        public string CurrentFieldName { get => Get<string>(); set => Set(value); }

        public InstantCommand LoadCommand => GetCommand(Load);

        public InstantCommand SaveCommand => GetCommand(Save);

        public InstantCommand<bool?> CheckCommand => GetCommand<bool?>(Check, value => SelectedUserPages?.Count > 0);

        public InstantCommand ReverseCheckCommand => GetCommand(ReverseCheck, () => SelectedUserPages?.Count > 0);

        /// <summary>
        /// When a user row becomes current, focus moves to the Users grid and the edit target
        /// becomes the IsAllowed column.
        /// </summary>
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.PropertyName == nameof(CurrentUser) && CurrentUser != null)
            {
                _FocusHandler.Focus("Users");
                CurrentFieldName = "IsAllowed";
            }
        }

        public void OnLoaded()
        {
            LoadAppDefinitions();
        }


        async void LoadAppDefinitions()
        {
            // Kept before ItemsSource is replaced so the same app can be reselected after a
            // reload; on the first load it is null.
            var lastApp = AppDefinitions.CurrentItem;
            GraphQLClient.Client = _BizGraphQLClient;
            AppDefinitions.ItemsSource = await GraphQLClient.GetItems<AppDefinition>()
                                                    .Where(a => a.Used == true)
                                                    .OrderBy(new SortInput("SortOrder"), new SortInput("AppId"))
                                                    .Select();
            // SingleOrDefault throws if two apps share an AppId; an app no longer listed falls
            // through to the first app, and an empty list leaves CurrentItem as it was.
            var currentApp = AppDefinitions.ItemsSource?.SingleOrDefault(a => a.AppId == lastApp?.AppId);
            if (currentApp != null)
                AppDefinitions.CurrentItem = currentApp;
            else
            {
                var firstApp = AppDefinitions.ItemsSource?.FirstOrDefault();
                if (firstApp != null)
                {
                    AppDefinitions.CurrentItem = firstApp;
                }
            }
        }

        async void Load()
        {
            // Without a selected app there is no AppId to filter pages by, so the grid keeps its
            // previous contents.
            if (AppDefinitions.CurrentItem == null)
                return;
            GraphQLClient.Client = _IdentityGraphQLClient;  
            var users = await GraphQLClient.GetItems<UserWithPages>()
                                    .SetName("users")
                                    .Where(i => i.IsDeleted == false)
                                    .Select();

            GraphQLClient.Client = _BizGraphQLClient;
            // Pages of the current app and that app's stored user-page rows come back in one
            // response and are read out by type below.
            var response = await GraphQLClient.GetItems(
                                    new TalletroGraphQLPaginationContext<Page>()
                                        .Where(i => i.AppId == AppDefinitions.CurrentItem.AppId),
                                    new TalletroGraphQLPaginationContext<UserPage>()
                                        .SetName("allUserPages")
                                        .AddVariable("appId", AppDefinitions.CurrentItem.AppId));
                                            ;
            var pages = response.GetItems< Page>();
            var userPages = response.GetItems<UserPage>();
            // Tracking is off while UserPages is filled so building the grid is not recorded as
            // edits; it is back on before Users is published, so only later edits reach Save.
            users.UseTraceDataChanges(false);
            foreach (var user in users)
            {
                // Every user gets an entry for every page, with IsAllowed copied from the stored
                // row or null when none exists. Example: pages A, B, C and one stored row for B
                // with false give A null, B false, C null.
                user.UserPages = pages.Select(p => new UserPage()
                {
                    UserId = user.Id,
                    AppId = p.AppId,
                    PageId = p.PageId,
                    Page = p.Clone(),
                    IsAllowed = userPages.SingleOrDefault(r => r.UserId == user.Id && r.AppId == p.AppId && r.PageId == p.PageId)?.IsAllowed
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
            // The question is asked only when some user is tracked as added, modified or deleted;
            // otherwise, or on any answer but Yes, nothing is saved.
            var questionResult = changedUsers != null && changedUsers.Any() && await _MessageBox.Question("Save?".ToMsg("저장하시겠습니까?")) == MessageBoxResult.Yes;
            if (questionResult)
            {
                var userPages = changedUsers.SelectMany(i => i.UserPages.GetChanges());
                // A null IsAllowed means no stored permission, so those rows are deleted and true
                // or false rows are sent as updates. Since ReverseCheck keeps nulls, only Check
                // with null creates deletions.
                var saveBag = new GraphQLMutationBag()
                    .DeleteItems(userPages.Where(i => i.IsAllowed == null))
                    .UpdateItems(userPages.Where(i => i.IsAllowed != null), useTraceDataChanges: false)
                    ;

                GraphQLClient.Client = _BizGraphQLClient;
                await GraphQLClient.SaveItems(saveBag);

                // Reloading rebuilds the grid from the server, replacing the edited collections
                // and their tracked changes.
                Load();
            }
        }

        void Check(bool? value)
        {
            foreach (var item in SelectedUserPages)
                item.IsAllowed = value;
        }

        /// <summary>
        /// Null stays null so reversing never creates a permission row; true and false swap.
        /// </summary>
        void ReverseCheck()
        {
            foreach (var item in SelectedUserPages)
                item.IsAllowed = item.IsAllowed == null ? null : !item.IsAllowed.Value;
        }
    }

    /// <summary>
    /// User record plus the UserPages list that Load assigns for each user.
    /// </summary>
    public class UserWithPages : Identity.Client.Models.User
    {
        public Talletro.Shared.Models.ModelCollection<Talletro.Shared.Models.UserPage> UserPages { get => Get<ModelCollection<UserPage>>(); set => Set(value); }
    }
}
