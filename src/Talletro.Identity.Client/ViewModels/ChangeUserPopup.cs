/*
 * View model for a popup that signs in as another user. On load, focus goes to the user name. OK
 * receives the password as the command parameter instead of a bound property, checks that both
 * values are non-empty, and calls the authentication manager's Login. Success sets DialogResult to
 * true, a false result shows a message, and an exception first logs out and then shows the
 * exception text.
 */
using System;
using VagabondK.App;
using Talletro.Shared;
using Talletro.Shared.Models;
using Talletro.Client;
using GraphQL.Client.Abstractions;
using Talletro.Identity.Client.Interfaces;
using Talletro.Identity.Client.Models;
using Talletro.Identity.Client.Extensions;
using System.Net.Http;
using Newtonsoft.Json;
using GraphQL.Client.Http;
using Talletro.Identity.Requests;

namespace Talletro.Identity.Client.ViewModels
{
    [ViewModel]
    public class ChangeUserPopup : NotifyPropertyChangeObject, INotifyLoaded, IPopupDialogViewModel
    {
        IAuthenticationManager _AuthManager;
        IFocusHandler _FocusHandler;
        IMessageBox _MessageBox;

        public ChangeUserPopup(IAuthenticationManager manager, IFocusHandler focusHandler, IMessageBox messageBox)
        {
            _AuthManager = manager;
            _FocusHandler = focusHandler;
            _MessageBox = messageBox;
        }

        public string UserName { get => Get<string>(); set => Set(value); }
        public bool? DialogResult { get => Get<bool?>(); set => Set(value); }

        public void OnLoaded()
        {
            // Puts the cursor in the user name field as soon as the view appears.
            _FocusHandler.Focus("UserName");
        }

        public InstantCommand<string> OkCommand => GetCommand<string>(OnOK);

        /// <summary>
        /// The password arrives as the command argument, so the view model never holds it in a
        /// property.
        /// </summary>
        public async void OnOK(string password) 
        {
            if (string.IsNullOrEmpty(UserName))
            {
                _FocusHandler.Focus("UserName");
                await _MessageBox.Show("사용자 아이디가 비어있습니다.");
                return;
            }

            if (string.IsNullOrEmpty(password))
            {
                _FocusHandler.Focus("Paasword");
                await _MessageBox.Show("사용자 비밀번호가 비어있습니다.");
                return;
            }

            try
            {
                // Only a true result closes the popup. The user name is sent exactly as typed.
                if (await _AuthManager.Login(new TokenRequest() { UserName = UserName, Password = password }))
                {
                    DialogResult = true;
                }
                else
                {
                    // A false result leaves the manager's state alone and keeps the popup open for
                    // another try.
                    await _MessageBox.Show("로그인에 실패하였습니다. 사용자 아이디 혹은 비밀번호를 확인하십시오.");
                }
            }
            catch (Exception ex)
            {
                // Unlike the false-result path, an exception awaits Logout before the error
                // message is shown.
                await _AuthManager.Logout();
                await _MessageBox.Show(ex.Message);
            }
        }
    }
}
