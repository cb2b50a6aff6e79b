/*
 * Request bodies for login, password changes, registration and user updates. Required strings
 * default to empty, optional ones to null, and flags to false.
 */
namespace Talletro.Identity.Requests;

public class TokenRequest
{
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
}

public class ChangePasswordRequest
{
    public string Password { get; set; } = "";
    public string NewPassword { get; set; } = "";
    /// <summary>
    /// Nothing in these classes checks that a confirmation matches its password; that is left to
    /// whoever handles the request.
    /// </summary>
    public string ConfirmNewPassword { get; set; } = "";
}

public class ForceResetPasswordRequest
{
    public string Id { get; set; } = "";
    public string Password { get; set; } = "";
    public string ConfirmPassword { get; set; } = "";
}

public class RegisterRequest
{
    public string? Email { get; set; }
    public string UserName { get; set; } = "";
    public string? NickName { get; set; }
    public string Password { get; set; } = "";
    public string ConfirmPassword { get; set; } = "";
    public string? PhoneNumber { get; set; }
    public bool ActivateUser { get; set; }
    public bool AutoConfirmEmail { get; set; }
}

public class UpdateUserRequest
{
    public string Id { get; set; } = "";
    public string? NickName { get; set; }
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
}
