/*
 * Handles sign-in, sign-out, two-factor enrollment and verification, password and username
 * recovery, account activation, and a legacy URL entry point for running reports. The GET Login
 * action chooses a path from configuration: header-based sign-in, rejection in LDAP mode, or an
 * external challenge. The POST Login action checks the password and hands off to LoginMFA, either
 * through Identity's two-factor cookie or through the TempData key "MFATempData". Recovery e-mails
 * are queued on a background queue whose work items resolve their own services from the scope they
 * receive. The reset link carries a user id protected with the vaultService.Default purpose, which
 * PasswordReset and Activation unprotect with the same purpose. OldApiCalls resolves a report
 * assignment, stores the query in TempData "ApiQueryData", and then either redirects to Parameters
 * actions or shows a parameter view.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Web.Controllers.Base;
using NorvaVel.Reports.Web.Extensions;
using NorvaVel.Reports.Web.Models;
using NorvaVel.Reports.Web.Validators;
using FluentValidation.AspNetCore;
using FluentValidation.Results;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using AuthenticationOptions = NorvaVel.Reports.Core.Models.Options.AuthenticationOptions;

namespace SolriLor.Controllers;

/// <summary>
/// Every action needs an authenticated user unless it carries AllowAnonymous; the sign-in,
/// recovery, activation and callback actions opt out because they run before a session exists,
/// while Index, OldApiCalls and Report do not.
/// </summary>
[Authorize]
public class HomeController : BaseController
{
    private readonly ILogger<HomeController> logger;
    private readonly SignInManager<IdentityUser> signInManager;
    private readonly UserManager<IdentityUser> userManager;
    private readonly IEmailSender emailSender;
    /// <summary>
    /// Protects and unprotects user ids in reset and activation links; a payload protected under a
    /// different purpose string cannot be unprotected here, and Unprotect then throws.
    /// </summary>
    private readonly IDataProtector dataProtector;
    private readonly IKeyVaultService vaultService;
    /// <summary>
    /// Work items on this queue receive a token and a scope instead of running inline with the
    /// request, so they resolve the services they need from that scope.
    /// </summary>
    private readonly IBackgroundTaskQueue backgroundTaskQueue;
    private readonly IAvailableReports availableReports;
    private readonly IParametersService parametersService;
    private readonly IOptions<AuthenticationOptions> authOptions;
    private readonly UrlEncoder urlEncoder;
    private readonly IConfiguration configuration;
    private readonly IConfigurationService configurationService;
    public HomeController(ILogger<HomeController> logger,SignInManager<IdentityUser> signInManager, UserManager<IdentityUser> userManager, 
        IDataProtectionProvider provider,IKeyVaultService vaultService,
        ITaskQueueFactory taskQueueFactory, IEmailSender emailSender, IParametersService parametersService,
        IAvailableReports availableReports,IOptions<AuthenticationOptions> authOptions, UrlEncoder urlEncoder, 
        IConfiguration configuration, IConfigurationService configurationService)
       
    {
        this.logger = logger;
        this.signInManager = signInManager;
        this.emailSender = emailSender;
        this.userManager = userManager;
        this.vaultService = vaultService;
        // The purpose string is vaultService.Default, the same value the background reset job uses
        // when it protects the user id, so links produced there can be read by PasswordReset and
        // Activation.
        this.dataProtector = provider.CreateProtector(vaultService.Default);
        // The queue is looked up by the name "BackgroundTaskQueue" through the factory, so this
        // controller shares whatever queue the factory returns for that name.
        this.backgroundTaskQueue = taskQueueFactory.GetTaskQueue("BackgroundTaskQueue");
        this.availableReports = availableReports;
        this.parametersService = parametersService;
        this.authOptions = authOptions;
        this.urlEncoder   = urlEncoder;
        this.configuration = configuration;
        this.configurationService = configurationService;
    }
    public IActionResult Index()
    {
        // The home page has no content of its own; authenticated users land on the Reports index.
        return RedirectToAction("Index", "Reports");
    }


    [HttpGet]
    [AllowAnonymous]
    public IActionResult PermissionDenied() {
            return View();
    }

    /// <summary>
    /// Four legacy URLs, with and without the WebReports prefix, map to this single action, and the
    /// class-level Authorize still requires a signed-in user.
    /// </summary>
    [Route("api/FinishedReport")]
    [Route("api/Visualize")]
    [Route("WebReports/api/FinishedReport")]
    [Route("WebReports/api/Visualize")]
    public async Task<IActionResult> OldApiCalls(ApiQuery apiQuery)
    {
        var parameters = apiQuery.ViewParameters;
        var userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
        // Finds the assignment matching the current user id, report, connection and type; null
        // means the user has no such assignment, and the request goes to PermissionDenied on the
        // Visualize controller.
        var report = await availableReports.FindReportAssignmentsAsync(userId, apiQuery.Report, apiQuery.Connection, apiQuery.Type);
        if (report == null)
        {
            return RedirectToAction("PermissionDenied","Visualize");
        }
        // The caller's ids and type are overwritten with those of the stored assignment, so the
        // Parameters actions that read the serialized query use the assignment's values rather
        // than what the URL claimed.
        apiQuery.AssignmentId = report.Id;
        apiQuery.ConnectionId = report.ConnectionId;
        apiQuery.ViewId = report.ViewId;
        apiQuery.Type = report.Type;
        // ClearSQLInjection returns a tuple; when found is set, only a log entry is written, and
        // the cleaned value always replaces the page title.
        var title = apiQuery.PageTitle.ClearSQLInjection();
        if (title.found)
        {
            this.logger.LogApplication("ManagementController | SQL Injection detected. " + title.Message, "WebReports",
                userId: User?.FindFirstValue(ClaimTypes.NameIdentifier), errorId: (int)EventIDEnum.SqlInjectionIgnored);
        }
        apiQuery.PageTitle = title.value;
        // The first snapshot of the query goes into TempData here; branches that later change
        // ExportType serialize it again so the redirected action reads the final values.
        TempData["ApiQueryData"] = JsonSerializer.Serialize(apiQuery);
        var parameter = (await this.parametersService.GetParameters(apiQuery.Report).ConfigureAwait(false));

        //if restrict list check if parameters were not provided
        var restrictCheck = parameter;
        // A single parameter marked RestrictList blocks the whole call whenever the URL supplied
        // any view parameters; for example, one restricted parameter plus one URL value redirects
        // to PermissionDenied. The "?" is stripped from the name only for the log text.
        foreach (var item in restrictCheck)
        {
            if (item.RestrictList && apiQuery.ViewParameters.Any())
            {
                    this.logger.LogApplication("HomeController | API URL detected restricted parameter and parameters were provided. This is not permitted. Please remove parameters from the API URL call, or remove restricted on the parameter " + item.Name.Replace("?","") + ".", "WebReports", errorId: (int)EventIDEnum.RestrictedParameterProvided);
                    return RedirectToAction("PermissionDenied","Visualize");
            }
        }

        var count = parameter.ToList().Count();
        //if no parameters but has parameters then either show the popup
        if (!apiQuery.ViewParameters.Any() && count != 0)
        {
            // The popup type is derived from the two flags: UseSavedData false gives InMemory,
            // true with SaveFile false gives Report, and true with SaveFile true gives Download.
            // With UseSavedData false and SaveFile true, the type stays InMemory, but the export
            // check below still runs.
            if (apiQuery.UseSavedData == false)
            {
                apiQuery.ReportTypeForParameter = "ParametersPopupType.InMemory";
            }
            if (apiQuery.UseSavedData == true && apiQuery.SaveFile == false)
            {
                apiQuery.ReportTypeForParameter = "ParametersPopupType.Report";
            }

             if (apiQuery.UseSavedData == true && apiQuery.SaveFile == true)
            {
                apiQuery.ReportTypeForParameter = "ParametersPopupType.Download";
            }

            if (apiQuery.SaveFile == true)
            {

                //set export type default value if no value is provided
                foreach (var item in parameter)
                {
                    // A parameter whose DefaultValue is "@WRExportType" supplies the first entry
                    // of its ValueList when the URL gave no export type; once ExportType is
                    // non-empty, later matching parameters leave it alone.
                    if (item.DefaultValue == "@WRExportType" && string.IsNullOrEmpty(apiQuery.ExportType) && item.ValueList.Count > 0)
                    {
                        apiQuery.ExportType = item.ValueList[0].Value;
                    }
                }

                // Matching is exact against these upper-case extensions, so the input is
                // normalised first.
                var supportedExt = new string[] { ".XLSX",".XLS", ".PDF", ".DOCX", ".PRNX" };
                if (string.IsNullOrEmpty(apiQuery.ExportType))
                {
                    throw new ArgumentException("File type not supported", "ExportType");
                }
                // Normalisation traced: "pdf" becomes "PDF" and then ".PDF", which is accepted;
                // "csv" becomes ".CSV", which is not in the list and throws; "a.pdf" becomes
                // "A.PDF", already contains a dot, does not match, and throws.
                apiQuery.ExportType = apiQuery.ExportType.ToUpper();
                if (!apiQuery.ExportType.Contains("."))
                {
                   apiQuery.ExportType = "."+apiQuery.ExportType;
                }
                if (!supportedExt.Contains(apiQuery.ExportType))
                {
                    throw new ArgumentException("File type not supported", "ExportType");
                }
                // Stores the query again so the popup's follow-up request sees the defaulted and
                // normalised ExportType.
                TempData["ApiQueryData"] = JsonSerializer.Serialize(apiQuery);
            }
            return View("APIParameters", apiQuery);
        }
        else //otherwise execute the report as requested
        {

            // This path is reached when the report has no parameters or the URL already provided
            // values. UseSavedData false executes directly; true without SaveFile submits; true
            // with SaveFile downloads after the export type check.
            if (!apiQuery.UseSavedData)
            {
                return RedirectToAction("ExecuteUrlAPI", "Parameters");
            }
            else if (apiQuery.UseSavedData)
            {
                if (!apiQuery.SaveFile)
                {
                    return RedirectToAction("SubmitUrlAPI", "Parameters");
                }
                else
                {
                    // This repeats the extension normalisation of the popup path, because a direct
                    // download never passes through that branch.
                    var supportedExt = new string[] { ".XLSX", ".XLS", ".PDF", ".DOCX", ".PRNX" };
                    if (string.IsNullOrEmpty(apiQuery.ExportType))
                    {
                        throw new ArgumentException("File type not supported", "ExportType");
                    }
                    apiQuery.ExportType = apiQuery.ExportType.ToUpper();
                    if (!apiQuery.ExportType.Contains("."))
                    {
                        apiQuery.ExportType = "." + apiQuery.ExportType;
                    }
                    if (!supportedExt.Contains(apiQuery.ExportType))
                    {
                        throw new ArgumentException("File type not supported", "ExportType");
                    }
                    // The normalised ExportType has to be in TempData before the redirect, since
                    // DownloadUrlAPI reads the query from there.
                    TempData["ApiQueryData"] = JsonSerializer.Serialize(apiQuery);
                    return RedirectToAction("DownloadUrlAPI", "Parameters");
                }
            }
            else
            {
                   return  RedirectToAction("PermissionDenied", "Visualize");
            }
        }
    }
    [Route("/OKTAPermissionDenied")]
    [AllowAnonymous]
    public IActionResult OKTAPermissionDenied()
    {
        return View();
    }


    /// <summary>
    /// This is the return target named in Login's OpenIdConnect challenge; after the external login
    /// info is read, the user is sent home if authenticated and to the OKTAPermissionDenied page
    /// otherwise.
    /// </summary>
    [Route("/OktaCallback")]
    [AllowAnonymous]
    public IActionResult OktaCallback(string remoteError = null)
    {
        var info = OktaExtensions.GetExternalLoginInfoFromOktaAsync(signInManager).GetAwaiter().GetResult();
        if (HttpContext.User?.Identity?.IsAuthenticated != true)
        {
            return LocalRedirect("/OKTAPermissionDenied");
        }
        else
        {
            return LocalRedirect("/");
        }


    }

    /// <summary>
    /// Both the IsCAIA and IsOIDC challenges in Login return here; an authenticated user goes to
    /// the Reports index, and anyone else goes to PermissionDenied.
    /// </summary>
    [AllowAnonymous]
    public IActionResult IDmeCallback(string remoteError = null)
    {
    
        if (HttpContext.User?.Identity?.IsAuthenticated != true)
        {
            return LocalRedirect("/Home/PermissionDenied");
        }
        else
        {
           return RedirectToAction("Index", "Reports");
        }
    }

    /// <summary>
    /// set custom path for login
    /// </summary>
    [Route("/Login")]
    [AllowAnonymous]
    public IActionResult Login([FromQuery] string returnUrl)
    {
        // Convert.ToBoolean maps a missing CustomSSO value (null) to false, but throws
        // FormatException for text other than true or false.
        if(Convert.ToBoolean(configuration.GetSection("CustomSSO").Value))
        {

            // The header name comes from CustomSSOHeader, and its value is taken as the user name;
            // if the header is absent the count is zero and the plain login view is returned.
            var ssoHeader = Request.Headers.TryGetValue(configuration.GetSection("CustomSSOHeader").Value, out var usernameHeader);
            if (usernameHeader.Count > 0)
            {
                var result = userManager.FindByNameAsync(usernameHeader).GetAwaiter().GetResult();
                if (result != null)
                {
                    // Signs the user in with a persistent cookie on the strength of the header
                    // alone, without any password check.
                    signInManager.SignInAsync(result, true).GetAwaiter().GetResult();
                    logger.LogApplication($"{nameof(HomeController)} | User logged in:{usernameHeader}", "WebReports", errorId: (int)EventIDEnum.SsoUserLoggedIn);
                    return RedirectToAction("Index", "Reports");
                }
                else
                {
                    logger.LogApplication($"{nameof(HomeController)} | User does not exist:{usernameHeader}", "WebReports", "Error", errorId: (int)EventIDEnum.SsoUserNotFound);
                    return RedirectToAction("PermissionDenied", "Home");
                }
            }
        }
        else
        {

            // LDAP mode never shows this form, and a request without an identity cannot be
            // evaluated, so both go to PermissionDenied.
            if (authOptions.Value.IsLDAP || HttpContext.User.Identity == null) {
                return RedirectToAction("PermissionDenied", "Home");
            }

            ViewData["ReturnUrl"] = returnUrl;
            // LoginMFA stores its failure messages under this key before redirecting through
            // Logout to here, so they appear as form errors on the next login page.
            string tempAuthenticationError = TempData["TempAuthenticationError"] as string;

            if (!string.IsNullOrEmpty(tempAuthenticationError))
            {
                ModelState.AddModelError("Authentication", tempAuthenticationError);
            }

            // External schemes are tried in a fixed order, IsOkta then IsCAIA then IsOIDC, and the
            // first flag that is set wins; an authenticated user, or a setup with none of these
            // flags, falls through to the login view.
            if (!HttpContext.User.Identity.IsAuthenticated && authOptions.Value.IsOkta)
            {
                var auth = Url.Action("OktaCallback", "Home");
                // The callback URL is stored in the authentication properties, so the provider
                // returns to OktaCallback after the external login.
                var properties = signInManager.ConfigureExternalAuthenticationProperties("OpenIdConnect", auth,null);
              
                logger.LogApplication("HomeController | User logged in:" + HttpContext.User.Identity.Name, "WebReports", errorId: (int)EventIDEnum.ExternalLoginChallenge);
                return new ChallengeResult("OpenIdConnect", properties);
            }
            if (!HttpContext.User.Identity.IsAuthenticated && authOptions.Value.IsCAIA)
            {
                var auth = Url.Action("IDmeCallback", "Home");
                // IsCAIA and IsOIDC both challenge the scheme named by OAuthDefaults.DisplayName
                // and share the same callback action.
                var properties = signInManager.ConfigureExternalAuthenticationProperties(OAuthDefaults.DisplayName, auth, null);
                logger.LogApplication("HomeController | User logged in:" + HttpContext.User.Identity.Name, "WebReports", errorId: (int)EventIDEnum.ExternalLoginChallenge);
                return new ChallengeResult(OAuthDefaults.DisplayName, properties);
            }

            if (!HttpContext.User.Identity.IsAuthenticated && authOptions.Value.IsOIDC)
            {
                var auth = Url.Action("IDmeCallback", "Home");
                var properties = signInManager.ConfigureExternalAuthenticationProperties(OAuthDefaults.DisplayName, auth, null);
     
                logger.LogApplication("HomeController | User logged in:" + HttpContext.User.Identity.Name, "WebReports", errorId: (int)EventIDEnum.ExternalLoginChallenge);
                return new ChallengeResult(OAuthDefaults.DisplayName, properties);
            }

        }
        return View();
    }

    [Route("/Login")]
    [AllowAnonymous]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Login(LoginViewModel model)
    {
        try
        {
            if (ModelState.IsValid)
            {
                // With lockoutOnFailure set to true, every wrong password counts toward Identity's
                // lockout threshold.
                var result = await this.signInManager.PasswordSignInAsync(model.UserName, model.Password, model.Persistent,
                    lockoutOnFailure: true);

                // RequiresTwoFactor means Identity has already issued its two-factor cookie, which
                // the GET LoginMFA action reads through GetTwoFactorAuthenticationUserAsync.
                if (authOptions.Value.MFAEnabled && result.RequiresTwoFactor)
                {
                    return RedirectToAction("LoginMFA", "Home",new {returnUrl = model.ReturnUrl });
                }

                if (result.IsLockedOut)
                {
                    ModelState.AddModelError("Login", $"Your account has been locked out. " +
                        $"Please wait {authOptions.Value.LockoutTime} minutes before another try.");

                    logger.LogApplication("HomeController | Account is locked out:" + model.UserName, "WebReports", errorId: (int)EventIDEnum.AccountLockedOut);
                }

                // Identity returns RequiresTwoFactor instead of Succeeded when two-factor is
                // active for the user, so this branch handles users who have not enrolled yet. It
                // builds the key and QR data for enrollment.
                if (authOptions.Value.MFAEnabled && result.Succeeded)
                {
                    var user = await userManager.FindByNameAsync(model.UserName);
                    var modelMFA = this.GetAuthenticatorDetailsAsync(user).GetAwaiter().GetResult();
                    modelMFA.UserName = user.UserName; //prepare model only for postback
                    modelMFA.ReturnUrl = model.ReturnUrl;  //prepare model only for postback
                    modelMFA.MFAEnabledForUser = false; //prepare model only for postback

                    // The password-only session is dropped, so access is granted only after a
                    // valid code. The POST LoginMFA action then finds no two-factor user and takes
                    // its first-time branch, using the UserName carried in the model.
                    await signInManager.SignOutAsync();

                    // TempData is the only channel for the enrollment model, because the redirect
                    // to LoginMFA carries nothing but returnUrl.
                    TempData["MFATempData"] = JsonSerializer.Serialize(modelMFA);

                    return RedirectToAction("LoginMFA", "Home",new {returnUrl = model.ReturnUrl });
                }
                else if (!authOptions.Value.MFAEnabled && result.Succeeded)
                {
                    // A return URL is followed only when Url.IsLocalUrl accepts it, and any URL
                    // containing "Visualize/Memory" is replaced by Reports/Completed.
                    if (!string.IsNullOrEmpty(model.ReturnUrl) && Url.IsLocalUrl(model.ReturnUrl))
                    {
                        if (model.ReturnUrl.Contains("Visualize/Memory"))
                        {
                            logger.LogApplication("HomeController | User logged in:" + model.UserName, "WebReports", errorId: (int)EventIDEnum.UserLoggedInCompleted);
                            return RedirectToAction("Completed", "Reports");
                        }
                        else
                        {
                            logger.LogApplication("HomeController | User logged in:" + model.UserName, "WebReports", errorId: (int)EventIDEnum.UserLoggedInReturnUrl);
                            return Redirect(model.ReturnUrl);

                        }
                    }
                    else
                    {
                        logger.LogApplication("HomeController | User logged in:" + model.UserName, "WebReports", errorId: (int)EventIDEnum.UserLoggedIn);
                        return RedirectToAction("Index", "Reports");
                    }
                }

                // A locked-out result already has its own message above; every other
                // non-successful outcome, including RequiresTwoFactor while MFA is off in the
                // options, gets the generic failure message.
                if (!result.IsLockedOut)
                {
                    ModelState.AddModelError("Login", "Login failed. Please verify your user name and password.");
                    logger.LogApplication("HomeController | Login Failed:" + model.UserName, "WebReports", errorId: (int)EventIDEnum.LoginFailed);
                }
            }
        }
        catch (Exception ex)
        {
            // An exception leaves the user on the login view, with only the log entry recording
            // the cause.
            logger.LogApplication("HomeController | Error logging in:" + ex.Message, "WebReports", errorId: (int)EventIDEnum.LoginError);
        }
        return View();
    }

    [HttpGet]
    [AllowAnonymous]
    public IActionResult LoginMFA(string returnUrl)
    {
        // Reading TempData marks the entry for removal, so a refresh of the enrollment page finds
        // it empty and, with no two-factor user, ends at Logout.
        string tempAuthData = TempData["MFATempData"]?.ToString();
        // This returns a user only when the two-factor cookie from a RequiresTwoFactor sign-in is
        // present.
        var user = signInManager.GetTwoFactorAuthenticationUserAsync().GetAwaiter().GetResult();

        if (!authOptions.Value.MFAEnabled)
        {
            return RedirectToAction("Logout", "Home");
        }

        //when user needs to login for first time
        if (user == null && !string.IsNullOrEmpty(tempAuthData))
        {
            // This deserializes the enrollment model that the POST Login action serialized,
            // including the shared key and the authenticator URI.
            var modelMFA = JsonSerializer.Deserialize<LoginMFAViewModel>(tempAuthData);

            if (modelMFA != null)
            {
                return View(modelMFA);
            }
        }
        //if user relogins when MFA was already enabled (which should always happen)
        else if (user != null)
        {
            // A returning user is described from the two-factor cookie; the form then posts only
            // the code and the return URL.
            var modelMFA = new LoginMFAViewModel
            {
                ReturnUrl = returnUrl,
                UserName = user.UserName,
                MFAEnabledForUser = user.TwoFactorEnabled
            };
            return View(modelMFA);
        }

        //with wrong data it always goes to the Logout page
        return RedirectToAction("Logout", "Home");
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [AllowAnonymous]
    public IActionResult LoginMFA(LoginMFAViewModel model)
    {
        try
        {
           var isUserAlreadyLogged = this.User.Identity.IsAuthenticated; //check for cookie and if user is already logged in

            var user = signInManager.GetTwoFactorAuthenticationUserAsync().GetAwaiter().GetResult();
       
            // Spaces and dashes are removed so that input such as "123 456" or "123-456" is
            // checked as "123456"; a null Code throws here, and the catch below sends the user to
            // Logout with an error.
            string code = model.Code.Replace(" ", string.Empty).Replace("-", string.Empty);
            // This is the name of the authenticator token provider configured in Identity, used
            // both for verifying a code and for the two-factor sign-in.
            var provider = userManager.Options.Tokens.AuthenticatorTokenProvider;

            if (!authOptions.Value.MFAEnabled)
            {
                return RedirectToAction("Logout", "Home");
            }

            //first time enabling mfa
            if (user == null)
            {
                // Without a two-factor cookie, the user is identified by the UserName posted back
                // from the enrollment model.
                user = userManager.FindByNameAsync(model.UserName).GetAwaiter().GetResult();
              

                // An unknown user name gets the same lockout message and Logout redirect as a
                // locked-out account.
                if (user == null || userManager.IsLockedOutAsync(user).GetAwaiter().GetResult())
                {
                    TempData["TempAuthenticationError"] = $"Your account has been locked out. Please wait {authOptions.Value.LockoutTime} minutes before another try.";
                    logger.LogApplication("HomeController | MFA account is locked out:" + model.UserName, "WebReports", errorId: (int)EventIDEnum.MfaFailed);
                    return RedirectToAction("Logout", "Home");
                }

                bool isValid =
                    userManager.VerifyTwoFactorTokenAsync(user, provider, code)
                    .GetAwaiter()
                    .GetResult();

                if (!isValid)
                {
                    // Each wrong enrollment code is recorded as a failed access, the same way a
                    // wrong password is, so repeated bad codes lead to lockout; the check that
                    // follows catches the moment the threshold is reached.
                    userManager.AccessFailedAsync(user).GetAwaiter().GetResult();

                    if (userManager.IsLockedOutAsync(user).GetAwaiter().GetResult())
                    {
                        TempData["TempAuthenticationError"] = $"Your account has been locked out. Please wait {authOptions.Value.LockoutTime} minutes before another try.";
                        logger.LogApplication("HomeController | MFA account locked after failed authentication codes:" + model.UserName, "WebReports", errorId: (int)EventIDEnum.MfaFailed);
                        return RedirectToAction("Logout", "Home");
                    }


                    ModelState.AddModelError("Authentication", "Invalid authentication code, please try again");
                    logger.LogApplication("HomeController | Invalid authentication code:" + model.UserName, "WebReports", errorId: (int)EventIDEnum.InvalidAuthenticationCode);
                    return View("LoginMFA", model);
                }

                // A valid code from a user who has not enrolled resets the failure count and turns
                // two-factor on, then forces a fresh login so that the next password sign-in takes
                // the RequiresTwoFactor path. A valid code from a user who is already enrolled
                // reaches no return here and ends at the final Logout redirect.
                if (!user.TwoFactorEnabled && isValid)
                {
                    userManager.ResetAccessFailedCountAsync(user).GetAwaiter().GetResult();

                    var result = signInManager.UserManager.SetTwoFactorEnabledAsync(user, true).GetAwaiter().GetResult();

                    TempData["TempAuthentication"] = "Authentication code has ben enabled successfully. <br/> Please login again. ";
                    return RedirectToAction("Logout", "Home");
                }
            }
            //check authentication code and perform auto login
            else
            {
                // TwoFactorSignInAsync uses the identity from the two-factor cookie, issues a
                // persistent cookie, does not remember the client, and counts failed codes toward
                // lockout itself.
                var autologin = this.signInManager.TwoFactorSignInAsync(provider, code, true, false).GetAwaiter().GetResult();

                if (autologin.IsLockedOut)
                {
                    TempData["TempAuthenticationError"] = $"Your account has been locked out. Please wait {authOptions.Value.LockoutTime} minutes before another try.";
                    logger.LogApplication("HomeController | MFA account locked after failed authentication codes:" + model.UserName, "WebReports", errorId: (int)EventIDEnum.MfaFailed);
                    return RedirectToAction("Logout", "Home");
                }

                if (!autologin.Succeeded)
                {
                    TempData["TempAuthenticationError"] = "We can't login you to application. Please verify login, password and authentication code.";
                    logger.LogApplication("HomeController | Invalid authentication code/Password:" + model.UserName, "WebReports", errorId: (int)EventIDEnum.MfaFailed);
                    return RedirectToAction("Logout", "Home");
                }

                // The return URL is handled the same way as after a password-only login: only
                // local URLs are followed, and Visualize/Memory URLs go to Reports/Completed.
                if (!string.IsNullOrEmpty(model.ReturnUrl) && Url.IsLocalUrl(model.ReturnUrl))
                {
                    if (model.ReturnUrl.Contains("Visualize/Memory"))
                    {
                        return RedirectToAction("Completed", "Reports");
                    }
                    else
                    {
                        return Redirect(model.ReturnUrl);
                    }
                }
                else
                {
                    return RedirectToAction("Index", "Reports");
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception in the flow, including a missing code or user, ends at Logout with a
            // generic message for the next login page.
            logger.LogApplication("HomeController | Login Failed:" + ex.Message, "WebReports", errorId: (int)EventIDEnum.MfaLoginError);
            TempData["TempAuthenticationError"] = "We can't login you to application. Please verify login, password and authentication code.";
        }

        return RedirectToAction("Logout", "Home");
    }

    [AllowAnonymous]
    [Route("/Logout")]
    public async Task<IActionResult> Logout()
    {
        // The log entry is written before sign-out, while the user id claim can still be read.
        logger.LogApplication("HomeController | User logged out. ", "WebReports", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier), errorId: (int)EventIDEnum.UserLoggedOut);

        //Always delete auth cookie

        await this.signInManager.SignOutAsync();
        // Identity's cookies, the default scheme and the cookie scheme are all cleared, and the
        // OpenIdConnect session is also ended in Okta mode.
        await this.HttpContext.SignOutAsync();
        await this.HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);

        if (this.authOptions.Value.IsOkta) {
            await this.HttpContext.SignOutAsync("OpenIdConnect");
        }
        if (this.authOptions.Value.IsOIDC) {
            // OIDCOptions are read through a new service scope, and the browser is sent to the
            // configured logout endpoint, so the steps below do not run in OIDC mode.
            var scope = this.HttpContext.RequestServices.CreateScope();
            var oidcOptions = scope.ServiceProvider.GetService<IOptions<OIDCOptions>>().Value;
            return Redirect(oidcOptions.LogoutEndpoint);
        }

        this.HttpContext.User = null;
        // LDAP mode has no login form, so it goes back to Index; every other mode returns to the
        // login page.
        if (this.authOptions.Value.IsLDAP) {
            return RedirectToAction("Index");
        }

        return RedirectToAction("Login");
    }


    /// <summary>
    /// This renders the view with a newly created SampleReport model.
    /// </summary>
    public IActionResult Report()
    {
        var report1 = new SampleReport();
        return View(report1);
    }

    /// <summary>
    /// page to request a password reset e-mail
    /// </summary>
    [HttpGet]
    [AllowAnonymous]
    public IActionResult PasswordRestore()
    {
        return View(new EmailPasswordResetViewModel());
    }


    /// <summary>
    /// queues the e-mail with the password reset link
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [AllowAnonymous]
    public async Task<IActionResult> PasswordRestore(EmailPasswordResetViewModel model)
    {
        // An empty address adds an error before the ModelState check, so no lookup or e-mail
        // happens.
        if (string.IsNullOrEmpty(model.Email))
        {
            ModelState.AddModelError("Email", "Enter E-mail used for user account");
        }

        if (!ModelState.IsValid)
        {
            model.IsReseted = false;
            return View("PasswordRestore", model);
        }

        try
        {
            // The page response does not depend on whether the address matches an account, because
            // IsReseted is set to true below in both cases.
            var user = userManager.FindByEmailAsync(model?.Email).GetAwaiter().GetResult();

            if (user != null)
            {
                // The link base is built from the request's scheme and host, so it points to the
                // host the user reached.
                var passwordResetURL =  $"{this.Request.Scheme}://{this.Request.Host}/Home/PasswordReset";
                var requestedBy = User?.FindFirstValue(ClaimTypes.NameIdentifier);

                // The work item resolves every service it needs from the scope it receives and
                // disposes that scope; from the request it keeps only the user, the URL base,
                // requestedBy, the model and the controller's logger.
                await this.backgroundTaskQueue.QueueAsync(async (tokne, scope) =>
                {
                    using (scope)
                    {
                        var confService = scope.ServiceProvider.GetRequiredService<IConfigurationService>();

                        string emailText = confService.GetPasswordResetEmailTemplate();

                        var userManager = scope.ServiceProvider.GetService<UserManager<IdentityUser>>();
                        var emailSender = scope.ServiceProvider.GetService<IEmailSender>();
                        var dataProtectionProvider = scope.ServiceProvider.GetService<IDataProtectionProvider>();
                        var keyVaultService = scope.ServiceProvider.GetService<IKeyVaultService>();
                        var dataProtector = dataProtectionProvider.CreateProtector(keyVaultService.Default);
                        // The user id is protected with the same vaultService.Default purpose that
                        // the POST PasswordReset action unprotects with, and Protect's output is
                        // base64url text that fits in a query string.
                        var userId = dataProtector.Protect(user.Id);

                        var token = await userManager.GeneratePasswordResetTokenAsync(user).ConfigureAwait(false);
                        var tokenProtected = token;

                        // Identity tokens can contain characters such as "+" and "/", so the token
                        // is URL-encoded before it goes into the link.
                        var resetLink = $"{passwordResetURL}/?t={WebUtility.UrlEncode(tokenProtected)}&i={userId}";

                        // The template must contain the literal placeholder
                        // "[@PasswordResetLink]"; without it, the e-mail goes out without a link.
                        var finalEmailText = emailText.Replace("[@PasswordResetLink]", resetLink);

                        emailSender.Send(user.Email, "WebReports - Password reset request ", finalEmailText);
                        logger.LogApplication("HomeController | Password reset requested:" + model.Email, "WebReports",userId: requestedBy, errorId: (int)EventIDEnum.PasswordResetRequested);

                    }
                }).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            logger.LogApplication(ex, "Error (PasswordRestore): HomeController | " + ex.Message, new LogAction { ApplicationType="WebReports", ErrorType="Error" });

        }
        //clear email from model, as there is no need to have it on post back page
        model.Email = null;
        model.IsReseted = true;
        return View("PasswordRestore", model);
    }


    /// <summary>
    /// reset pw page when first access clicked on restore from email
    /// </summary>
    [HttpGet]
    [AllowAnonymous]
    public IActionResult PasswordReset(string t, string i)
    {
        // A link missing either the token or the id goes back to login rather than showing a form
        // that cannot succeed.
        if (string.IsNullOrEmpty(t) || string.IsNullOrEmpty(i))
        {
            return RedirectToAction("Login", "Home");
        }

        // Model binding has already URL-decoded the values; the token and the protected id are
        // placed in the model so the form can post them back.
        var encodedToken = WebUtility.HtmlDecode(t);
        var encodedUserId = WebUtility.HtmlDecode(i);

        var model = new EmailPasswordResetViewModel
        {
            IsReseted = false,
            Token = encodedToken,
            Hash = encodedUserId
        };

       

        return View(model);
    }

    /// <summary>
    /// sets the new password with the token from the email
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [AllowAnonymous]
    public IActionResult PasswordReset([FromServices]  EmailPasswordResetValidator validator, [FromForm] EmailPasswordResetViewModel model)
    {

        try
        {
            // FluentValidation results are copied into ModelState, so a single IsValid check
            // covers both the validator and model binding.
            ValidationResult modelState = validator.Validate(model);
            modelState.AddToModelState(ModelState);

            if (ModelState.IsValid)
            {

                // Unprotect throws for a payload that was tampered with or protected under another
                // purpose, and the catch below turns that into the generic error.
                var user = userManager.FindByIdAsync(dataProtector.Unprotect(model.Hash)).GetAwaiter().GetResult();


                if (user == null)
                {
                    ModelState.AddModelError("", "Can't reset password. Please contact Administration Team.");
                    return View("PasswordReset", model);
                }

                // Identity checks the token against the user, so a token issued for a different
                // account fails here.
                var result = userManager.ResetPasswordAsync(user, model.Token, model.Password).GetAwaiter().GetResult();

                if (!result.Succeeded)
                {
                    // Identity's error descriptions are joined with ", ", so two errors "A" and
                    // "B" appear as "A, B".
                    ModelState.AddModelError("", result.Errors?.Select(e => e.Description)?.Aggregate((i, j) => i + ", " + j) ?? "Can't reset password. Please contact Administration Team.");
                }

                // Success is reported only if neither the validator nor the reset added an error.
                model.IsReseted = ModelState.IsValid;

                // The token, protected id and passwords are cleared before the view is rendered
                // again, so they are not echoed back in the form.
                model.Token = model.Hash = null;
                model.Password = model.RePassword = null;

                logger.LogApplication("HomeController | Password reset:" + model.Email, "Background", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier), errorId: (int)EventIDEnum.PasswordReset);
            }
        }
        catch (Exception ex)
        {
            logger.LogApplication(ex, "Error (PasswordReset): HomeController | " + ex.Message, new LogAction { ApplicationType = "WebReports", ErrorType = "Error" });
            ModelState.AddModelError("", "Can't reset password. Please contact Administration Team.");
        }
        return View("PasswordReset", model);
    }


    /// <summary>
    /// activation page opened from the account activation email
    /// </summary>
    [HttpGet]
    [AllowAnonymous]
    public IActionResult Activation([FromQuery] string e, [FromQuery] string t, [FromQuery] string i)
    {
        // All three values are required: e becomes Token for e-mail confirmation, t becomes Token2
        // for setting the password, and i is the protected user id.
        if (string.IsNullOrEmpty(t) || string.IsNullOrEmpty(i) || string.IsNullOrEmpty(e))
        {
            return RedirectToAction("Login", "Home");
        }

        var encodedToken = WebUtility.HtmlDecode(e);
        var encodedToken2 = WebUtility.HtmlDecode(t);
        var encodedUserId = WebUtility.HtmlDecode(i);

        var model = new ActivationViewModel()
        {
            IsReseted = false,
            Token = encodedToken,
            Token2 = encodedToken2,
            Hash = encodedUserId
        };
    
        return View(model);
    }

    /// <summary>
    /// confirms the account and sets its password
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [AllowAnonymous]
    public IActionResult Activation([FromServices] ActivationValidator validator, [FromForm] ActivationViewModel model)
    {

        try
        {
            ValidationResult modelState = validator.Validate(model);
            modelState.AddToModelState(this.ModelState);

            if (ModelState.IsValid)
            {
                // The id is unprotected with the same purpose as in the reset flow; a failure
                // throws and is reported by the catch.
                var unprotectLink = dataProtector.Unprotect(model.Hash);
                var user = userManager.FindByIdAsync(unprotectLink).GetAwaiter().GetResult();


                if (user == null) {
                    ModelState.AddModelError("", "Can't activate account. Please contact Administration Team.");
                    return View("Activation", model);
                }

                // The e-mail is confirmed first, and the password is set with Token2 only after
                // that succeeds, so a failed confirmation leaves the password unchanged.
                var result = userManager.ConfirmEmailAsync(user,model.Token).GetAwaiter().GetResult();

                //account not confirmed
                if (!result.Succeeded){ 
                    ModelState.AddModelError("", result.Errors?.Select(e => e.Description)?.Aggregate((i, j) => i + ", " + j) ?? "Can't activate account. Please contact Administration Team.");
                }
                //account confimed just wanted to set a password
                else {
                   var pwResult = userManager.ResetPasswordAsync(user, model.Token2, model.Password).GetAwaiter().GetResult();

                    if(!pwResult.Succeeded) {
                        ModelState.AddModelError("", pwResult.Errors?.Select(e => e.Description)?.Aggregate((i, j) => i + ", " + j) ?? "Can't activate account. Please contact Administration Team.");
                    }
                }
              
                // The outcome is derived from ModelState, so errors from either the confirmation
                // or the password step mark the activation as failed.
                model.IsReseted = ModelState.IsValid;

                // Both tokens, the protected id and the passwords are cleared before the view is
                // rendered again.
                model.Token = model.Token2 = model.Hash = null;
                model.Password = model.RePassword = null;
            }
        }
        catch (Exception ex)
        {
            logger.LogApplication(ex, "Error (Activate): HomeController | " + ex.Message, new LogAction { ApplicationType = "WebReports", ErrorType = "Error" });
            ModelState.AddModelError("", "Can't activate account. Please contact Administration Team.");
        }
        return View("Activation", model);
    }


    /// <summary>
    /// forgotUsername first page
    /// </summary>
    [HttpGet]
    [AllowAnonymous]
    public IActionResult ForgotUsername()
    {
        return View(new ForgotUsernameViewModel());
    }


    /// <summary>
    /// queues the email with the user name
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [AllowAnonymous]
    public async Task<IActionResult> ForgotUsername(ForgotUsernameViewModel model)
    {
        // Whether the model is valid here comes from model binding alone; an empty address that
        // passes binding leads to a lookup that finds nothing.
        if (!ModelState.IsValid)
        {
            model.IsReseted = false;
            return View("ForgotUsername", model);
        }

        try
        {
            // The same confirmation page is shown whether or not an account matches, because
            // IsReseted is set to true below in both cases.
            var user = userManager.FindByEmailAsync(model?.Email).GetAwaiter().GetResult();

            if (user != null)
            {
                // The user name is captured before queuing, so the work item needs no user lookup
                // of its own.
                var userName = user.UserName;

                await this.backgroundTaskQueue.QueueAsync(async (tokne,scope) =>
                {
                    using (scope)
                    {
                        var confService = scope.ServiceProvider.GetRequiredService<IConfigurationService>();

                        string emailText = confService.GetForgotUsernameEmailTemplate();

                        var emailSender = scope.ServiceProvider.GetService<IEmailSender>();
                        // The template's "[@ForgotUsername]" placeholder is replaced with the
                        // account's user name.
                        var finalEmailText = emailText.Replace("[@ForgotUsername]", userName);
                        emailSender.Send(user.Email, "WebReports - Forgot Username", finalEmailText);
                    }
                }).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            logger.LogApplication(ex, "Error (ForgotUsername): HomeController | " + ex.Message, new LogAction { ApplicationType = "WebReports", ErrorType = "Error" });

        }
        //clear email from model, as there is no need to have it on post back page
        model.Email = null;
        model.IsReseted = true;
        return View("ForgotUsername", model);
    }

    /// <summary>
    /// Returns an existing authenticator key if the user has one, so repeated password logins
    /// before enrollment show the same key; otherwise ResetAuthenticatorKeyAsync stores a new key,
    /// which is then read back.
    /// </summary>
    private async Task<LoginMFAViewModel> GetAuthenticatorDetailsAsync(IdentityUser user)
    {
        // Load the authenticator key & QR code URI to display on the form
        var unformattedKey = await userManager.GetAuthenticatorKeyAsync(user);
        if (string.IsNullOrEmpty(unformattedKey))
        {
            await userManager.ResetAuthenticatorKeyAsync(user);
            unformattedKey = await userManager.GetAuthenticatorKeyAsync(user);
        }

        var userEmail = await userManager.GetEmailAsync(user);

        var model = new LoginMFAViewModel()
        {
            SharedKey = FormatKey(unformattedKey),
            AuthenticatorUri = GenerateQrCodeUri(userEmail, unformattedKey, authOptions.Value.MFAAddress)
        };
        return model;
    }

    /// <summary>
    /// Groups the key in fours and lower-cases it. For "ABCDEFGHIJ", positions 0 and 4 add "ABCD "
    /// and "EFGH ", the loop stops at 8 because 12 is not below 10, and the tail "IJ" gives "abcd
    /// efgh ij". An 8-character key gives "abcd efgh" with no trailing space, and an empty key
    /// gives an empty string.
    /// </summary>
    private string FormatKey(string unformattedKey)
    {
        var result = new StringBuilder();
        int currentPosition = 0;
        while (currentPosition + 4 < unformattedKey.Length)
        {
            result.Append(unformattedKey.Substring(currentPosition, 4)).Append(" ");
            currentPosition += 4;
        }
        if (currentPosition < unformattedKey.Length)
        {
            result.Append(unformattedKey.Substring(currentPosition));
        }

        return result.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Builds an otpauth TOTP URI whose label is "issuer (email)" and whose issuer parameter
    /// repeats the issuer name. The issuer and e-mail are URL-encoded, so "@" becomes "%40", while
    /// the secret is the raw key, not the display format from FormatKey.
    /// </summary>
    private string GenerateQrCodeUri(string email, string unformattedKey,string address)
    {
        // url encode address name
        return string.Format(
            "otpauth://totp/{0} ({1})?secret={2}&issuer={0}&digits=6",
            urlEncoder.Encode(address),
            urlEncoder.Encode(email),
            unformattedKey);
    }
}
