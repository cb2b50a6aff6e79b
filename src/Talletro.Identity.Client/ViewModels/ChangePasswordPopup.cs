/*
 * View model for a popup that changes the password. The OK command runs OnOK, which checks the
 * three fields in order and reports only the first problem, then sends the old and new passwords
 * through the identity GraphQL client. On success it shows a confirmation and sets DialogResult to
 * true. A false result or an exception only shows a message and leaves the popup open.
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
    public class ChangePasswordPopup : NotifyPropertyChangeObject, IPopupDialogViewModel
    {
        IFocusHandler _FocusHandler;
        IMessageBox _MessageBox;

        public ChangePasswordPopup(IFocusHandler focusHandler, IMessageBox messageBox, IGraphQLClientFactory graphQLClientFactory)
        {
            _FocusHandler = focusHandler;
            _MessageBox = messageBox;

            // Built once per popup from the factory's "identity" client, and OnOK uses it for
            // every change request.
            GraphQLClient = new GraphQLClient() { Client = graphQLClientFactory.CreateGraphQLClient("identity") };
        }

        public GraphQLClient GraphQLClient { get => Get<GraphQLClient>(); set => Set(value); }
        /// <summary>
        /// OnOK only ever sets this to true, after a successful change. Otherwise it stays null.
        /// </summary>
        public bool? DialogResult { get => Get<bool?>(); set => Set(value); }

        public string OldPassword { get => Get<string>(); set => Set(value); }
        public string NewPassword { get => Get<string>(); set => Set(value); }
        public string NewPassword2 { get => Get<string>(); set => Set(value); }

        public InstantCommand OkCommand => GetCommand(OnOK);

        /// <summary>
        /// Each failed check moves focus to the named field before awaiting the message, so the
        /// user lands on the field to correct.
        /// </summary>
        public async void OnOK() 
        {
            if (string.IsNullOrEmpty(OldPassword))
            {
                _FocusHandler.Focus("OldPassword");
                await _MessageBox.Show("'기존 비밀번호'를 입력 하십시오.");
                return;
            }

            if (string.IsNullOrEmpty(NewPassword))
            {
                _FocusHandler.Focus("NewPassword");
                await _MessageBox.Show("'신규 비밀번호'를 입력 하십시오.");
                return;
            }

            if (string.IsNullOrEmpty(NewPassword2))
            {
                _FocusHandler.Focus("NewPassword2");
                await _MessageBox.Show("'비밀번호 확인'을 입력 하십시오.");
                return;
            }

            // Both values are already known to be non-empty here, and the comparison is ordinal.
            // For example, "abc" against "abd" focuses NewPassword, not the confirmation field.
            if (NewPassword != NewPassword2)
            {
                _FocusHandler.Focus("NewPassword");
                await _MessageBox.Show("'신규 비밀번호'와 '비밀번호 확인'이 일치하지 않습니다.");
                return;
            }

            try
            {
                // The confirmation is sent along with the new password, even though the two were
                // already compared locally.
                if (!await GraphQLClient.ChangePassword(new ChangePasswordRequest()
                {
                    Password = OldPassword,
                    NewPassword = NewPassword,
                    ConfirmNewPassword = NewPassword2
                }))
                {
                    // A false result keeps the popup open so the user can try again.
                    await _MessageBox.Show("비밀번호 변경 실패");
                    return;
                }

                await _MessageBox.Show("변경 완료");

                // Set only after the confirmation message is dismissed, because Show is awaited
                // first.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // Any exception, including a transport failure, is shown as its message and leaves
                // DialogResult unchanged.
                await _MessageBox.Show(ex.Message);
            }
        }
    }
}
