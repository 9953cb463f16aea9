namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// Event ids of the sign-in and account events written to the log.
/// </summary>
public enum EventIDEnum
{
    AccountLockedOut = 1001,
    ExternalLoginChallenge,
    InvalidAuthenticationCode,
    LoginError,
    LoginFailed,
    MfaFailed,
    MfaLoginError,
    PasswordReset,
    PasswordResetRequested,
    RestrictedParameterProvided,
    SqlInjectionIgnored,
    SsoUserLoggedIn,
    SsoUserNotFound,
    UserLoggedIn,
    UserLoggedInCompleted,
    UserLoggedInReturnUrl,
    UserLoggedOut
}
