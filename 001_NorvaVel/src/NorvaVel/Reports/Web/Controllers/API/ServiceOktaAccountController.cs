/*
 * Handles API login and logout for user accounts. Login uses authOptions.Value.IsOkta to choose
 * between two flows. The Okta flow checks the credentials with Okta, requires a matching local
 * Identity user in the "API" role, requires the Okta user to be ACTIVE, and returns an OktaToken
 * whose UserToken is an encrypted JSON claim set. The default flow uses Identity password sign-in
 * and returns a token with no UserToken. Every async call is blocked on synchronously, and any
 * exception in Login becomes a 400 response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;
using Okta.Sdk;
using Okta.Auth.Sdk;
using Okta.Sdk.Configuration;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Web.Models;
using Microsoft.Extensions.Options;
using NorvaVel.Reports.Core.Models.Options;
using SignInResult = Microsoft.AspNetCore.Identity.SignInResult;
using AuthenticationOptions = NorvaVel.Reports.Core.Models.Options.AuthenticationOptions;

namespace NorvaVel.Reports.Web.Controllers.API
{
    /// <summary>
    /// This service class is exposed as an API service.  It is used to interact with the application database to save and retrieve information as it relates to Okta Accounts.
    /// </summary>
    [ApiController]
    [Authorize]
    [Route("api/[controller]")]
    public class ServiceOktaAccountController : Controller
    {

        /// <summary>
        /// Logging object
        /// </summary>
        private readonly ILogger<ServiceOktaAccountController> logger;

        /// <summary>
        /// Sign in manager to control user security logging to the application.
        /// </summary>
        private readonly SignInManager<IdentityUser> signInManager;

        /// <summary>
        /// Encryption service
        /// </summary>
        private readonly IEncryptionService encryptionService;

        /// <summary>
        /// The configuration settings
        /// </summary>
        private readonly IConfiguration config;

        /// <summary>
        /// Supplies the Okta domain, API token and client id, used both by the authentication
        /// client built in Login and by the lazily created Client property.
        /// </summary>
        private readonly IOptions<OktaOptions> oktaOptions;

        /// <summary>
        /// IsOkta picks the login flow in Login, and Method is copied into every OktaToken that
        /// Login returns.
        /// </summary>
        private readonly IOptions<AuthenticationOptions> authOptions;

        /// <summary>
        /// Okta Client connections
        /// </summary>
        private OktaClient _client;

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceOktaAccountController"/> class.
        /// </summary>
        /// <param name="logger">Logging Object</param>
        /// <param name="encryptionService">Service interface object.</param>
        /// <param name="config">Configuration Settings</param>
        /// <param name="oktaOptions">Okta settings.</param>
        /// <param name="authOptions">Authentication settings.</param>
        /// <param name="signInManager">The sign in manager.</param>
        public ServiceOktaAccountController(ILogger<ServiceOktaAccountController> logger,
          IEncryptionService encryptionService, IConfiguration config, IOptions<OktaOptions> oktaOptions, IOptions<AuthenticationOptions> authOptions,
          SignInManager<IdentityUser> signInManager)
        {
            this.logger = logger;
            this.signInManager = signInManager;
            this.encryptionService = encryptionService;
            this.config = config;
            this.oktaOptions = oktaOptions;
            this.authOptions = authOptions;
        }
        #endregion

        /// <summary>
        /// Log into WR, get WR token
        /// </summary>
        /// <param name="model">Account login model.</param>
        /// <returns>Returns token for user, if error will return 400.</returns>
        [HttpPost]
        [Route("[action]")]
        [AllowAnonymous]
        public IActionResult Login([FromBody] LoginViewModel model)
        {
              // A null body or failed model validation returns 400 before any authentication call
              // is made.
              if (model == null || !ModelState.IsValid)
              {
              this.logger.LogApplication("API Account Login | Invalid Model");

              return BadRequest("Model Invalid");
              }
              else
              {
                // The try covers both flows, so any exception, including Substring throwing in
                // GetAPIPass when the bearer value is shorter than ten characters, ends in the
                // single "Incorrect Key" response.
                try
                {
                    if (authOptions.Value.IsOkta)
                   {

                    this.logger.LogApplication("API Account Login | Okta login attempt.");
                    // Okta flow
                    var authClient = new AuthenticationClient(new Okta.Sdk.Abstractions.Configuration.OktaClientConfiguration
                       {
                         OktaDomain = oktaOptions.Value.OktaDomain,
                         Token = oktaOptions.Value.APIToken,
                       });

                    // Blocking with GetAwaiter().GetResult() rethrows the original exception
                    // rather than wrapping it in an AggregateException, so the catch below sees
                    // the real error type.
                    var authResponse = authClient.AuthenticateAsync(
                      new AuthenticateOptions()
                      {
                          Username = model.UserName,
                          Password = model.Password
                      }).GetAwaiter().GetResult();

                    // Only the exact status string "SUCCESS" continues. Any other status falls
                    // through to the "Is not valid user" response.
                    if (authResponse.AuthenticationStatus.Value == "SUCCESS")
                    {
                        // The Okta user must already have a local Identity account with the same
                        // user name, or the login is refused.
                        var user = signInManager.UserManager.FindByNameAsync(model.UserName).GetAwaiter().GetResult();

                        if (user == null)
                        {
                             this.logger.LogApplication("API Account Login | Username:" + model.UserName + ", Missing user on WR: Login with OKTA credential to WR web application first.");

                             return BadRequest("Missing user on WR: Login with OKTA credential to WR web application first.");
                        }
                        else
                        {

                             // Despite its name, this value is the result of the "API" role check,
                             // not a check that the user exists.
                             var userExists = signInManager.UserManager.IsInRoleAsync(user, "API").GetAwaiter().GetResult();

                             if (userExists)
                              {
                                        // Reads the Okta user id from the embedded "user"
                                        // resource. If Embedded has a different shape, the casts
                                        // throw and the catch returns "Incorrect Key".
                                        var embed = (Dictionary<string, object>)((Okta.Sdk.Abstractions.BaseResource)authResponse.Embedded)["user"];
                                        string UserId = embed?["id"]?.ToString();

                                        // A second round trip, this time through the management
                                        // client, fetches the user's status and group membership,
                                        // which the authentication response does not supply here.
                                        var oktaUser = Client.Users.GetUserAsync(UserId).GetAwaiter().GetResult();

                                        // Only the exact status "ACTIVE" is accepted. Every other
                                        // Okta status is refused.
                                        if (oktaUser.Status != "ACTIVE")
                                        {
                                                return BadRequest("OKTA : Is not valid user");

                                        }
                                        else
                                        {
                                            // The profile names of the user's Okta groups become
                                            // the Roles array of the claim token. The local
                                            // Identity roles are not used.
                                            var iGroups = oktaUser.Groups.ToListAsyncCompat().GetAwaiter().GetResult();
                                            var arrRoles = iGroups.Select(g => g.Profile.Name ).ToArray();
                                            var token = new OktaToken();

                                            token.LoginMethod = authOptions.Value.Method;

                                            var claims = SetupClaimToken(user.Id, oktaUser.Id, model.UserName, arrRoles);

                                            // The encryption key comes from GetAPIPass, so the
                                            // encrypted claims depend on the bearer header of this
                                            // very request as well as on configuration.
                                            token.UserToken = encryptionService.Encrypt(claims, GetAPIPass());

                                            this.logger.LogApplication("API Account Login | Username:" + model.UserName + ", Success");
                                            return Ok(token);
                                        }


                    }
                       else
                       {
                        this.logger.LogApplication("API Account Login | Username:" + model.UserName + ", Missing role: API");

                        return BadRequest("Missing role: API");
                       }

                    }
                    }
                    else

                     {
                        this.logger.LogApplication("API Account Login | Username:" + model.UserName + ", Is not valid user");

                        return BadRequest("Is not valid user");
                     }

                }
                else
                {

                    this.logger.LogApplication("API Account Login | Default login attempt.");
                    // Default flow
                    SignInResult result = signInManager.PasswordSignInAsync(model.UserName, model.Password, model.Persistent, lockoutOnFailure: false).GetAwaiter().GetResult();

                    // A sign-in that needs two factors is let through here so it can return the
                    // MFA flag below rather than an error.
                    if (result.Succeeded || result.RequiresTwoFactor)
                    {
                        // Check if 2 Factor is required.
                        if (result.RequiresTwoFactor)
                        {
                            // Returns early with MFA set. The "API" role is not checked on this
                            // path, and no user token is issued.
                            return Ok(new OktaToken { LoginMethod = authOptions.Value.Method, MFA = true });
                        }

                        var user1 = signInManager.UserManager.FindByNameAsync(model.UserName).GetAwaiter().GetResult();

                        // Applies the same "API" role gate as the Okta flow before reporting
                        // success.
                        var useruserExists = signInManager.UserManager.IsInRoleAsync(user1, "API").GetAwaiter().GetResult();

                        if (useruserExists)
                        {
                        	this.logger.LogApplication("API Account Login | Username:" + model.UserName + ", Success");

                        	// The default flow's token carries only LoginMethod. UserToken stays
                        	// unset.
                        	return Ok(new OktaToken { LoginMethod = authOptions.Value.Method });
                        }
                        else
                        {
                              this.logger.LogApplication("API Account Login | Username:" + model.UserName + ", Missing role: API");

                              return BadRequest("Missing role: API");
                        }


                    }
                    else
                    {
                        this.logger.LogApplication("API Account Login | Username:" + model.UserName + ", Invalid Username/Password");

                        return BadRequest("Invalid Username/Password");
                    }
                }
                }
               catch (Exception ex)
               {
                // The exception message is logged, while the client only ever gets the generic
                // "Incorrect Key" text.
                logger.LogError(ex, "Error: " + ex.Message);

                return BadRequest("Incorrect Key");
               }
            }
        }

        /// <summary>
        /// Destroys user session and logs user out of the application.
        /// </summary>
        [Route("[action]")]
        public async Task Logout()
        {
            // Signs out through Identity first, then through the default authentication scheme,
            // and finally clears the principal on the current context.
            await signInManager.SignOutAsync();

            await HttpContext.SignOutAsync();

            HttpContext.User = null;
        }
        /// <summary>
        /// Instantiate API connection
        /// </summary>
        private OktaClient Client
        {
            get

            {
                // The client is built on first use and then reused for later reads on the same
                // controller instance.
                if (_client != null)
                    return _client;

                _client = new OktaClient(new OktaClientConfiguration
                {
                    ClientId = oktaOptions.Value.ClientId,
                    OktaDomain = oktaOptions.Value.OktaDomain,
                    Token = oktaOptions.Value.APIToken,
                });

                return _client;
             }
        }

        private string GetAPIPass()
        {
            // Strips the "Bearer " prefix. Replace removes every occurrence of that text, not only
            // a leading one.
            var pass = HttpContext.Request.Headers.Authorization.ToString()?.Replace("Bearer ", "");

            // Joins the first ten characters, the configured WRXValue and the last ten characters
            // with pipes. For example, a bearer value "ABCDEFGHIJKLMN0123456789" with WRXValue "V"
            // gives "ABCDEFGHIJ|V|0123456789". A value of exactly ten characters repeats itself on
            // both sides.
            var opass = $"{pass.Substring(0, 10)}|{config.GetValue<string>("WRXValue")}|{pass.Substring(pass.Length - 10, 10)}";

            return opass;
        }

        private string SetupClaimToken(string userId, string userOktaId, string login, string[] roles)
        {

            // The claims are valid for a thirty-minute window starting from the server's local
            // time.
            var claim = new ClaimToken
            {

                UserId = userId,
                UserIdOkta = userOktaId,
                UserName = login,
                Roles = roles,
                IssueDate = DateTime.Now,
                EndDate = DateTime.Now.AddMinutes(30),
            };

            // Serialized with the default System.Text.Json options. This JSON string is the
            // plaintext that Login passes to Encrypt.
            var sText = System.Text.Json.JsonSerializer.Serialize(claim);

            return sText;
        }
    }
}
