/*
 * Logging in with a TokenRequest reports whether it succeeded; logging out takes no arguments.
 */
using Talletro.Identity.Requests;

namespace Talletro.Identity.Client.Interfaces;

public interface IAuthenticationManager
{
    Task<bool> Login(TokenRequest request);
    Task Logout();
}
