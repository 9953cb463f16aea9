/*
 * Provides an API login flow that admits only users in the Publisher role. Login decrypts the
 * posted username and password with a configured key and checks the company id carried in the
 * password against a configured allow-list. It then authenticates against Okta or against ASP.NET
 * Core Identity, depending on the configured authentication mode. LoginAD runs the same role check
 * for a caller the host has already authenticated, as with Windows (AD) sign-in, and Logout clears
 * both the Identity cookie and the default scheme. On Okta success, GetNewAccessToken fetches a
 * client-credentials token that is returned to the caller; the other modes return an OktaToken
 * carrying only the login method.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Web.Extensions;
using NorvaVel.Reports.Services;
using NorvaVel.Reports.Web.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Okta.Auth.Sdk;
using Okta.Sdk.Abstractions.Configuration;

using System.Net.Http.Headers;

using HttpContext = Microsoft.AspNetCore.Http.HttpContext;
using AuthenticationOptions = NorvaVel.Reports.Core.Models.Options.AuthenticationOptions;

namespace NorvaVel.Reports.Web.Controllers.API
{
    /// <summary>
    /// Every action requires an authenticated caller unless marked AllowAnonymous, so only Login is
    /// reachable before sign-in; routes resolve under api/VDMAccount.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class VDMAccountController : Controller
    {
        private readonly ILogger<VDMAccountController> logger;
        private readonly SignInManager<IdentityUser> signInManager;
        private readonly IEncryptionService encryptionService;
        private readonly IConfiguration config;
        private readonly IOptions<OktaOptions> oktaOptions;
        private readonly IOptions<AuthenticationOptions> authOptions;

        /// <summary>
        /// All six dependencies are supplied by dependency injection and only stored; no work
        /// happens here.
        /// </summary>
        public VDMAccountController(ILogger<VDMAccountController> logger, IEncryptionService encryptionService, IConfiguration config, IOptions<OktaOptions> oktaOptions, IOptions<AuthenticationOptions> authOptions, SignInManager<IdentityUser> signInManager)
        {
            this.logger = logger;
            this.signInManager = signInManager;
            this.encryptionService = encryptionService;
            this.config = config;
            this.oktaOptions = oktaOptions;
            this.authOptions = authOptions;
        }

        [HttpPost]
        [Route("[action]")]
        [AllowAnonymous]
        public IActionResult Login([FromBody] LoginViewModel model)
        {
            // A null body or failed model validation skips everything and falls through to the
            // final Model Invalid response.
            if (model != null && this.ModelState.IsValid)
            {
                try
                {
                    // Okta mode is tested first and every path inside it returns, so when both
                    // IsOkta and IsDefault are set the Identity password branch is never reached.
                    if (authOptions.Value.IsOkta)
                    {
                        logger.LogApplication("API Account Login | VDM login attempt.", "Background");

                        // Both fields arrive encrypted with the key stored under WRXValue in
                        // configuration; Decrypt reports a bad key by returning the literal text
                        // Incorrect Key rather than throwing, which is why both results are
                        // compared with that text below.
                        string targetPassword = encryptionService.Decrypt(model.Password, config.GetValue<string>("WRXValue"));
                        string targetUsername = encryptionService.Decrypt(model.UserName, config.GetValue<string>("WRXValue"));
                        if (targetPassword == "Incorrect Key" || targetUsername == "Incorrect Key")
                        {
                            logger.LogApplication("API Account Login | Incorrect Key", "Background");
                            return BadRequest("Incorrect Key");
                        }

                        // The decrypted password carries two parts: CompanySplit extracts the
                        // company id, and PwSplit further down extracts the real password that is
                        // sent to the identity provider.
                        string companyId = encryptionService.CompanySplit(targetPassword);
                        string allowedIds = config.GetValue<string>("WRXCompanyIDs");
                        // WRXCompanyIDs is a comma-separated list matched exactly with no
                        // trimming, so the value 100,200 allows the ids 100 and 200, but 100, 200
                        // yields the entry " 200", which never matches 200.
                        string[] allowedIdList = allowedIds.Split(',');
                        if (!allowedIdList.Contains(companyId))
                        {
                            logger.LogApplication("API Account Login | Username:" + targetUsername + ", Unauthorized", "Background");
                            return BadRequest("Unauthorized");
                        }

                        string targetPw = encryptionService.PwSplit(targetPassword);
                        // A new Okta authentication client is built on every request from the
                        // domain and API token in OktaOptions.
                        AuthenticationClient oktaClient = new AuthenticationClient(new OktaClientConfiguration
                        {
                            OktaDomain = oktaOptions.Value.OktaDomain,
                            Token = oktaOptions.Value.APIToken
                        });

                        var response = oktaClient.AuthenticateAsync(new AuthenticateOptions
                        {
                            Username = targetUsername,
                            Password = targetPw
                        }).GetAwaiter().GetResult();
                        // Only the status text SUCCESS counts as a valid login; any other status,
                        // such as one asking for MFA or a password change, is reported as an
                        // invalid user.
                        if (response.AuthenticationStatus.Value == "SUCCESS")
                        {
                            // Okta verifies the password, but the user must also exist in the
                            // local Identity store so the Publisher role can be checked there.
                            var identityUser = signInManager.UserManager.FindByNameAsync(targetUsername).GetAwaiter().GetResult();

                            if (identityUser == null)
                            {
                                logger.LogApplication("API Account Login | Username:" + targetUsername + ", Missing user on WR: Login with credential to WR web application first.", "Background");

                                return BadRequest("Missing user on WR: Login with credential to WR web application first.");
                            }

                            bool isAuthorized = signInManager.UserManager.IsInRoleAsync(identityUser, "Publisher").GetAwaiter().GetResult();
                            if (!isAuthorized)
                            {
                                logger.LogApplication("API Account Login | Username:" + targetUsername + ", Missing role: Publisher", "Background");

                                return BadRequest("Missing role: Publisher");
                            }

                            // The returned token is a client-credentials token for the
                            // application, not one issued for this user; LoginMethod is stamped on
                            // it so the caller knows which mode answered.
                            OktaToken token = GetNewAccessToken();
                            token.LoginMethod = authOptions.Value.Method;
                            logger.LogApplication("API Account Login | Username:" + targetUsername + ", Success", "Background");

                            return Ok(token);
                        }
                        else
                        {
                            logger.LogApplication("API Account Login | Username:" + targetUsername + ", Is not valid user", "Background");

                            return BadRequest("Is not valid user");
                        }
                    }

                    if (authOptions.Value.IsDefault)
                    {
                        logger.LogApplication("API Account Login | Default login attempt.", "Background");

                        string targetPassword = encryptionService.Decrypt(model.Password, config.GetValue<string>("WRXValue"));
                        string targetUsername = encryptionService.Decrypt(model.UserName, config.GetValue<string>("WRXValue"));
                        if (targetPassword == "Incorrect Key" || targetUsername == "Incorrect Key")
                        {
                            logger.LogApplication("API Account Login | Incorrect Key", "Background");
                            return BadRequest("Incorrect Key");
                        }

                        string companyId = encryptionService.CompanySplit(targetPassword);
                        string allowedIds = config.GetValue<string>("WRXCompanyIDs");
                        string[] allowedIdList = allowedIds.Split(',');
                        if (!allowedIdList.Contains(companyId))
                        {
                            logger.LogApplication("API Account Login | Username:" + targetUsername + ", Unauthorized", "Background");
                            return BadRequest("Unauthorized");
                        }

                        string targetPw = encryptionService.PwSplit(targetPassword);
                        // Identity checks the password and issues the sign-in cookie;
                        // model.Persistent makes that cookie outlive the browser session, and the
                        // final false stops failed attempts from counting toward lockout.
                        var result = signInManager.PasswordSignInAsync(targetUsername, targetPw, model.Persistent, false).GetAwaiter().GetResult();

                        if (result.Succeeded || result.RequiresTwoFactor)
                        {
                            // When a second factor is required, the response only flags MFA and
                            // skips the role check, since the user is not fully signed in yet.
                            if (result.RequiresTwoFactor)
                            {
                                return Ok(new OktaToken { LoginMethod = authOptions.Value.Method, MFA = true });
                            }

                            // A successful sign-in means the user exists, so no null check is made
                            // before the role query.
                            var identityUser = signInManager.UserManager.FindByNameAsync(targetUsername).GetAwaiter().GetResult();
                            bool isAuthorized = signInManager.UserManager.IsInRoleAsync(identityUser, "Publisher").GetAwaiter().GetResult();

                            if (isAuthorized)
                            {
                                logger.LogApplication("API Account Login | Username:" + targetUsername + ", Success", "Background");

                                return Ok(new OktaToken() { LoginMethod = authOptions.Value.Method });
                            }

                            logger.LogApplication("API Account Login | Username:" + targetUsername + ", Missing role: Publisher", "Background");

                            return BadRequest("Missing role: Publisher");
                        }
                        else
                        {
                            logger.LogApplication("API Account Login | Username:" + targetUsername + ", Invalid Username/Password", "Background");

                            return BadRequest("Invalid Username/Password");

                        }
                    }

                    // Reached only when neither Okta nor default mode is configured; LDAP mode
                    // logs in through LoginAD instead.
                    return BadRequest("Model Invalid");

                }
                catch (Exception ex)
                {

                    // Any exception from decryption, a missing WRXCompanyIDs setting (null cannot
                    // be split), the Okta calls or the token request is logged and answered with
                    // the same Incorrect Key text as a failed decryption.
                    logger.LogError(ex, "Error: " + ex.Message, Array.Empty<object>());

                    return BadRequest("Incorrect Key");
                }
            }
            logger.LogApplication("API Account Login | Invalid Model", "Background");
            return BadRequest("Model Invalid");
        }

        [Route("Logout")]
        public Task Logout()
        {
            // Signs out of the Identity cookie first, then out of the default authentication
            // scheme, and blanks HttpContext.User so later code in this request sees no principal;
            // every wait blocks, so the returned task is already complete.
            signInManager.SignOutAsync().GetAwaiter().GetResult();
            HttpContext.SignOutAsync().GetAwaiter().GetResult();
            HttpContext.User = null;
            return Task.CompletedTask;
        }

        [Route("LoginAD")]
        public IActionResult LoginAD()
        {
            // This endpoint works only in LDAP mode; every other mode gets Model Invalid.
            if (authOptions.Value.IsLDAP)
            {
                logger.LogApplication("API Account Login | Windows(AD) login attempt.", "Background");

                // The caller's identity comes from whatever authentication the host ran before
                // this action; the null and IsAuthenticated checks turn an anonymous or unknown
                // caller into Invalid User.
                var ident = HttpContext?.User?.Identity;
                if (ident == null || !ident.IsAuthenticated)
                {
                    return BadRequest("Invalid User");
                }

                // The authenticated name must match a user name in the Identity store exactly as
                // the host supplies it; otherwise the principal is cleared for the rest of the
                // request.
                var identityUser = signInManager.UserManager.FindByNameAsync(ident.Name).GetAwaiter().GetResult();
                if (identityUser == null)
                {
                    HttpContext.User = null;
                    return BadRequest("Invalid User");
                }

                bool isAuthorized = signInManager.UserManager.IsInRoleAsync(identityUser, "Publisher").GetAwaiter().GetResult();
                if (isAuthorized)
                {
                    logger.LogApplication("API Account Login | Username:" + ident.Name + ", Success", "Background");

                    return Ok(new OktaToken() { LoginMethod = authOptions.Value.Method });
                }

                logger.LogApplication("API Account Login | Username:" + ident.Name + ", Missing role: Publisher", "Background");

                return BadRequest("Missing role: Publisher");
            }
            return BadRequest("Model Invalid");
        }

        private OktaToken GetNewAccessToken()
        {
            // The token endpoint is the default authorization server under the configured Okta
            // domain.
            string AuthorizationServerUrl = oktaOptions.Value.OktaDomain + "/oauth2/default/v1/token";
            string clientId = oktaOptions.Value.ClientId;
            string clientSecret = oktaOptions.Value.ClientSecret;

            var client = new HttpClient(TrustedCertificateHandler.Create(oktaOptions.Value.TrustedCertificate));

            // Client id and secret are sent as HTTP Basic credentials, over a client whose handler
            // is built from the TrustedCertificate setting: id a and secret b become the text a:b,
            // whose UTF-8 bytes encode to YTpi in the header.
            var authHeaderValue = System.Text.Encoding.UTF8.GetBytes(clientId + ":" + clientSecret);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authHeaderValue));

            // A client_credentials grant asks for a token for the application itself, with the
            // access_token scope; the body is form-encoded.
            var body = new Dictionary<string, string>() { { "grant_type", "client_credentials" }, { "scope", "access_token" } };
            var requestMessage = new HttpRequestMessage(HttpMethod.Post, AuthorizationServerUrl)
            {
                Content = new FormUrlEncodedContent(body)
            };

            var response = client.SendAsync(requestMessage).GetAwaiter().GetResult();
            if (response.IsSuccessStatusCode)
            {
                var token = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                OktaToken deserializedToken = Newtonsoft.Json.JsonConvert.DeserializeObject<OktaToken>(token)!;
                // ExpiresIn is a lifetime in seconds, so an ExpiresIn of 3600 read at 10:00 UTC
                // gives an ExpiresAt of 11:00 UTC.
                deserializedToken.ExpiresAt = DateTime.UtcNow.AddSeconds(deserializedToken.ExpiresIn);
                return deserializedToken;
            }
            else
            {
                // A non-success status throws here, and the catch block in Login turns that into a
                // BadRequest.
                throw new ApplicationException("Unable to retrieve access token from Okta");
            }
        }
    }
}
