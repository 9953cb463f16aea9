/*
 * Serves the admin settings pages for registration, email setup, branding, application
 * configuration, tenant registrations and API keys. Posted forms are checked with FluentValidation
 * validators, and the results are merged into ModelState before anything is saved through the
 * injected services. Registration and tenant actions send JSON payloads to endpoints built from
 * LicensingServiceOptions. They choose their next step by searching the response body for fixed
 * phrases, and only then update local storage. Full-page posts either redirect with a TempData
 * message or redisplay the view with model errors. Posts made from client script return Ok or
 * BadRequest text, and grid data comes back through DataSourceLoader.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Extensibility;
using NorvaVel.Reports.Web.Extensions;
using NorvaVel.Reports.Web.Models;
using NorvaVel.Reports.Web.Services;
using NorvaVel.Reports.Web.Utilities;
using NorvaVel.Reports.Web.Validators;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using FluentValidation.AspNetCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Globalization;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Reflection;

namespace NorvaVel.Reports.Web.Controllers
{
    /// <summary>A class to represent the settings controller.</summary>
    [Authorize(Roles = "Admin")]
    public class SettingsController : Controller
    {
        private readonly IEmailProfileService emailProfileService;
        private readonly IRegistrationService registrationService;
        private readonly IRegistrationTenantsService registrationTenantsService;
        private readonly IManagementService managementService;
        private readonly IConfiguration configuration;
        private readonly IEmailSender emailSender;
        private readonly ILogger<SettingsController> logger;
        private readonly IConfigurationService configurationService;
        private readonly IWebHostEnvironment webHostEnvironment;
        private readonly IAPIKeysService aPIKeysService;
        /// <summary>
        /// Only used to count users for the licensing service after a registration update.
        /// </summary>
        private readonly WebReportsDatabaseContext dbContext;
        /// <summary>
        /// Only used when the AI API key is encrypted before it is stored in APISettings.
        /// </summary>
        private readonly IAtRestEncryptionService atRestEncryptionService;
        /// <summary>
        /// Unwrapped once in the constructor. Every licensing call builds its URL with GetEndpoint
        /// and a fixed endpoint name.
        /// </summary>
        private readonly LicensingServiceOptions licensingServiceOptions;
        public SettingsController(
        IEmailProfileService emailProfileService,
        IRegistrationService registrationService,
        ILogger<SettingsController> logger,
        IConfiguration configuration,
        IEmailSender emailSender,
        IConfigurationService configurationService,
        IWebHostEnvironment webHostEnvironment,
        IRegistrationTenantsService registrationTenantsService,
        IManagementService managementService,
        IAPIKeysService aPIKeysService,
        WebReportsDatabaseContext dbContext,
        IAtRestEncryptionService atRestEncryptionService,
        IOptions<LicensingServiceOptions> licensingServiceOptions)
        {
            this.emailProfileService = emailProfileService;
            this.registrationService = registrationService;
            this.managementService = managementService;
            this.logger = logger;
            this.configuration = configuration;
            this.emailSender = emailSender;
            this.configurationService = configurationService;
            this.webHostEnvironment = webHostEnvironment;
            this.registrationTenantsService = registrationTenantsService;
            this.aPIKeysService = aPIKeysService;
            this.dbContext = dbContext;
            this.atRestEncryptionService = atRestEncryptionService;
            // Stores the options value itself, so later calls do not go through IOptions again.
            this.licensingServiceOptions = licensingServiceOptions.Value;
        }
        #region Registration
        /// <summary>Registrations this instance.</summary>
        [Authorize(Roles = "Admin")]
        public IActionResult Registration()
        {
            // Shows the stored registration if one exists. Otherwise it prefills a blank form from
            // the Registration section of configuration.
            var model = registrationService.GetRegistration();
            if (model == null)
            {
                model = new RegistrationViewModel();
                // Convert.ToInt32 turns a missing CompanyID (null) into 0, but throws on text that
                // is not numeric.
                model.CompanyId = Convert.ToInt32(configuration.GetSection("Registration:CompanyID").Value);
                model.Key = configuration.GetSection("Registration:LicenseKey").Value;
            }

            return View(model);
        }
        /// <summary>Registrations the specified validator.</summary>
        /// <param name="validator">The validator.</param>
        /// <param name="model">The model.</param>
        /// <returns>IActionResult.</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "Admin")]
        public IActionResult Registration([FromServices] RegistrationValidator validator, [FromForm] RegistrationViewModel model)
        {
            try
            {
                // Validator errors are copied into ModelState, so IsValid below reflects both
                // model binding and the validator's rules.
                var results = validator.Validate(model);
                results.AddToModelState(ModelState);

                if (ModelState.IsValid)
                {
                    // The admin's NameIdentifier claim is passed to UpdateRegistration with the
                    // saved data.
                    var UserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
                    // The payload sends empty Country and Phone values and Developer 0. Ver is the
                    // assembly version in four-part form, for example 1.2.3.4.
                    var register = new Register
                    {
                        CompanyID = model.CompanyId.ToString(),
                        Key = model.Key,
                        FirstName = model.FirstName,
                        LastName = model.LastName,
                        Email = model.Email,
                        Password = model.Password,
                        Country = "",
                        Developer = 0,
                        Phone = "",
                        Ver = typeof(SettingsController).Assembly.GetName().Version.ToString(),
                        IsOffline = model.IsOffline
                    };

                    // Keeps an existing installation ID from the form, so re-registering keeps the
                    // same identity. A fresh GUID is made only when none was posted.
                    if (model.UniqueID == null)
                    {
                        register.UniqueID = Guid.NewGuid().ToString();
                    }
                    else
                    {
                        register.UniqueID = model.UniqueID;
                    }

                    // Offline registrations are saved locally with the offline flag and never
                    // contact the licensing service. The view is then rebuilt from the stored
                    // record.
                    if (register.IsOffline)
                    {
                        registrationService.UpdateRegistration(model, UserId, register.UniqueID, register.IsOffline);

                        var modelR = registrationService.GetRegistration();
                        return View("Registration", modelR);
                    }

                    // A new HttpClient is made for each call, and the payload is sent as indented
                    // UTF-8 JSON. The call blocks until the response arrives.
                    var client = new HttpClient();
                    var content = new StringContent(JsonConvert.SerializeObject(register, Newtonsoft.Json.Formatting.Indented), Encoding.UTF8, "application/json"); ;

                    var response = client.PostAsync(licensingServiceOptions.GetEndpoint("RegisterWR"), content).GetAwaiter().GetResult();

                    // The body is read as plain text, and the branches below depend only on
                    // phrases found inside it, not on the status code.
                    string result = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    //do a license check before updating database
                    if (result.Contains("Successful"))
                    {
                        // On a successful registration the form data is saved under the same
                        // UniqueID that was sent to the service.
                        registrationService.UpdateRegistration(model, UserId, register.UniqueID);

                        var modelR = registrationService.GetRegistration();
                        return View("Registration", modelR);
                    }
                    else if (result.Contains("PC Already Registered"))
                    {
                        // When the service reports the machine as already registered, the user
                        // details are sent to UpdateWR instead. This payload has no password, only
                        // identity and version fields.
                        var info = new RegisterInfo
                        {
                            CompanyID = model.CompanyId.ToString(),
                            Key = model.Key,
                            FirstName = model.FirstName,
                            LastName = model.LastName,
                            Email = model.Email,
                            Ver = typeof(SettingsController).Assembly.GetName().Version.ToString(),
                            UniqueID = register.UniqueID,
                        };


                        client = new HttpClient();
                        content = new StringContent(JsonConvert.SerializeObject(info, Newtonsoft.Json.Formatting.Indented), Encoding.UTF8, "application/json"); ;
                        var responseW = client.PostAsync(licensingServiceOptions.GetEndpoint("UpdateWR"), content).GetAwaiter().GetResult();
                        var resultW = responseW.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        // Only a body containing "Updated User Information" counts as success. Any
                        // other reply falls to the else branch below.
                        if (resultW.Contains("Updated User Information"))
                        {
                            // Saves locally, runs the registration check without a date check, and
                            // reloads the model that the view will show.
                            registrationService.UpdateRegistration(model, UserId, register.UniqueID);

                            registrationService.CheckRegistrationNoDateCheck();
                            var modelR = registrationService.GetRegistration();
                            //update web service also
                            try
                            {
                                // Reports this installation's current user count and local time to
                                // UpdateWRUsers. Any exception in this block is ignored, so the
                                // saved registration is still shown.
                                WRInfo checkinfo = new WRInfo
                                {
                                    CompanyID = register.CompanyID,
                                    UniqueID = register.UniqueID,
                                    Ver = register.Ver,
                                    LastActivityDate = DateTime.Now,
                                    Users = dbContext.Users.Count(),
                                };

                                client = new HttpClient();
                                content = new StringContent(JsonConvert.SerializeObject(checkinfo, Newtonsoft.Json.Formatting.Indented), Encoding.UTF8, "application/json");
                                response = client.PostAsync(licensingServiceOptions.GetEndpoint("UpdateWRUsers"), content).GetAwaiter().GetResult();
                                result = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                            }
                            catch (Exception)
                            {
                            }
                            return View("Registration", modelR);
                        }
                        else
                        {
                            ModelState.AddModelError("", result);
                        }
                    }
                    else
                    {
                        // Any other reply from RegisterWR is shown to the admin word for word as a
                        // form-level error.
                        ModelState.AddModelError("", result);
                    }
                }
            }
            catch (Exception e)
            {
                // Network, serialization and service exceptions all become one form-level error
                // instead of an error page.
                ModelState.AddModelError("", e.Message);
            }

            // Reached when validation fails or the service rejects the data. The admin sees the
            // values they submitted.
            return View("Registration", model);
        }
        #endregion

        #region Email Profile
        /// <summary>Emails the profile.</summary>
        [Authorize(Roles = "Admin")]
        public IActionResult EmailProfile()
        {
            EmailProfileViewModel model;

            try
            {
                // An InvalidOperationException while reading the stored profile is shown as an
                // error rather than thrown. ViewData then flags the profile as unreadable for the
                // view.
                model = emailProfileService.GetEmailProfile();
            }
            catch (InvalidOperationException ex)
            {
                ModelState.AddModelError("", ex.Message);
                ViewData["EmailProfileUnreadable"] = true;
                model = null;
            }

            // A missing or unreadable profile becomes an empty model, so the template fields below
            // can still be filled in.
            if (model == null)
            {
                model = new EmailProfileViewModel();
            }

            // The three email templates are kept in the configuration service rather than in the
            // email profile. They are always loaded from there.
            model.EmailTemplate = configurationService.GetEmailTemplate();
            model.PasswordResetEmailTemplate = configurationService.GetPasswordResetEmailTemplate();
            model.ForgotUsernameEmailTemplate = configurationService.GetForgotUsernameEmailTemplate();
            return View(model);
        }

        /// <summary>Emails the profile.</summary>
        /// <param name="validator">The validator.</param>
        /// <param name="model">The model.</param>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "Admin")]
        public IActionResult EmailProfile([FromServices] EmailProfileValidator validator, [FromForm] EmailProfileViewModel model)
        {
            try
            {
                var results = validator.Validate(model);
                results.AddToModelState(ModelState);

                if (ModelState.IsValid)
                {
                    // The profile is saved first. Each template is then stored in its own
                    // configuration section under one key: Invitation, PasswordReset or
                    // ForgotUsername.
                    emailProfileService.UpdateEmailProfile(model);
                    Dictionary<string, string> config = new Dictionary<string, string> { { "Invitation", model.EmailTemplate } };
                    configurationService.UpdateConfiguration("EmailTemplateConfiguration", config);
                    config = new Dictionary<string, string> { { "PasswordReset", model.PasswordResetEmailTemplate } };
                    configurationService.UpdateConfiguration("PasswordEmailTemplateConfiguration", config);
                    config = new Dictionary<string, string> { { "ForgotUsername", model.ForgotUsernameEmailTemplate } };
                    configurationService.UpdateConfiguration("ForgotUsernameEmailTemplateConfiguration", config);

                    //Reload
                    var modelUpdated = emailProfileService.GetEmailProfile();
                    // Shows the values as read back from storage, not the posted ones. This makes
                    // any change made while saving visible.
                    modelUpdated.EmailTemplate = configurationService.GetEmailTemplate();
                    modelUpdated.PasswordResetEmailTemplate = configurationService.GetPasswordResetEmailTemplate();
                    modelUpdated.ForgotUsernameEmailTemplate = configurationService.GetForgotUsernameEmailTemplate();
                    // Writes an audit entry with the acting admin's ID.
                    logger.LogApplication("SettingsController | Updated Email Setup", "WebReports", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier), errorId: 373);

                    return View("EmailProfile", modelUpdated);
                }
            }
            catch (Exception e)
            {
                ModelState.AddModelError("", e.Message);
            }

            // When validation fails or saving throws, the posted model is shown again with its
            // errors.
            return View("EmailProfile", model);
        }

        /// <summary>Tests the email profile.</summary>
        /// <param name="validator">The validator.</param>
        /// <param name="model">The model.</param>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "Admin")]
        public IActionResult TestEmailProfile([FromServices] EmailProfileValidator validator, [FromForm] EmailProfileViewModel model)
        {
            try
            {
                // Logs the attempt before anything else, so failed tests also leave a start entry.
                logger.LogApplication("SettingsController | Testing Email Profile", "WebReports", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier), errorId: 361);
                // Replaces the template fields with the stored templates before validation, so the
                // form's template text is not used in the test.
                model.EmailTemplate = configurationService.GetEmailTemplate();
                model.PasswordResetEmailTemplate = configurationService.GetPasswordResetEmailTemplate();
                model.ForgotUsernameEmailTemplate = configurationService.GetForgotUsernameEmailTemplate();
                var results = validator.Validate(model);
                results.AddToModelState(ModelState);

                // An invalid profile is thrown as an exception, so that the catch block below
                // builds the error reply.
                if (!ModelState.IsValid)
                {
                    throw new ArgumentException("Email profile invalid setup");
                }

                var UserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
                // The test message goes to the email address of the admin who is signed in, looked
                // up from the NameIdentifier claim.
                UserViewModel viewModel = managementService.GetUserAsync(UserId).GetAwaiter().GetResult();

                string subject = "WebReports - Test Email";
                string message = "WebReports - Test Email";

                // TestSend receives the posted, unsaved profile, so SMTP settings can be tried
                // before they are stored.
                emailSender.TestSend(viewModel.Email, subject, message, model);
                logger.LogApplication("SettingsController | Test email accepted for delivery", "WebReports", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier), errorId: 362);
                // Returns 200 with no body. The log entry records that delivery was accepted, not
                // that the message arrived.
                return Ok();
            }
            catch (Exception e)
            {
                string erMsg = string.Empty;
                // Validation failures report the ModelState messages. Other failures report the
                // exception message and any inner message, for example "Error: timeout " with a
                // trailing space when there is no inner exception.
                if (!ModelState.IsValid)
                {
                    erMsg = "Error: " + ModelState.GetFullErrorMessage();
                }
                else
                {
                    erMsg = "Error: " + e.Message + " " + e?.InnerException?.Message;
                }
                logger.LogApplication("SettingsController | Error testing email: " + erMsg, "WebReports", "Error", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier), errorId: 363);

                // The error text goes back as a 400 body for the calling script to display.
                return BadRequest(erMsg);
            }
        }
        #endregion


        #region Bridging
        /// <summary>Brandings this instance.</summary>
        [Authorize(Roles ="Admin")]
        public IActionResult Branding()
        {
            return View();
        }

        /// <summary>Brandings the immutable submit.</summary>
        /// <param name="type">The type.</param>
        /// <param name="modelBranding">The model branding.</param>
        /// <param name="files">The files.</param>
        /// <exception cref="System.ArgumentException">Can't find provided configuration type</exception>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "Admin")]
        public IActionResult BrandingSubmit(string type, BrandingOptions modelBranding, BrandingImagesViewModel files)
        {
            try
            {
                IDictionary<string, string> newConfiguration = new Dictionary<string, string>();
                // Only the "Branding" type is accepted. Any other value throws ArgumentException,
                // and the general catch below turns it into the generic failure message.
                if (type == "Branding")
                {
                    // Files are saved before the dictionary is built. This way the new
                    // "/assets/..." paths replace the posted values in the stored configuration.
                    UploadBrandingFiles(modelBranding, files);
                    logger.LogApplication("SettingsController | Branding Updated", "WebReports", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier), errorId: 364);
                    // The binding flags ask for public instance members declared on
                    // BrandingOptions itself, leaving inherited members out of the stored
                    // dictionary.
                    newConfiguration = modelBranding.AsStringDictionary(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                }
                else
                {
                    throw new ArgumentException("Can't find provided configuration type");
                }
                // The section name is the validated type, which can only be "Branding" here.
                configurationService.UpdateConfiguration(type, newConfiguration);
                // TempData keeps the message across the redirect, so it shows after the GET that
                // follows the post.
                TempData["ViewMessage"] = "Branding configuration saved successfully";
                return RedirectToAction("Branding");
            }
            catch (InvalidDataException ex)
            {
                // InvalidDataException messages are shown to the admin. Every other exception is
                // logged and replaced by a generic message.
                ModelState.AddModelError("", ex.Message);
                return View("Branding");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unable to save branding configuration.");
                ModelState.AddModelError("", "Unable to save branding configuration.");
                return View("Branding");
            }
        }
        #endregion //Bridging

        #region Configuration
        /// <summary>Configurations this instance.</summary>
        [Authorize(Roles = "Admin")]
        public IActionResult Configuration()
        {
            return View();
        }

        /// <summary>
        /// Lists model names from OpenAiModelCatalog for a lookup control. IOptionsSnapshot
        /// supplies the API settings as they are for this request. Each name becomes both Value and
        /// Text, and DataSourceLoader applies the paging, sorting and filtering found in
        /// loadOptions.
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "Admin")]
        public object GetBeltalorModels(DataSourceLoadOptions loadOptions, [FromServices] IOptionsSnapshot<APISettingsOptions> apiSettingsOptions)
        {
            var items = OpenAiModelCatalog.GetAvailable(apiSettingsOptions.Value, logger)
                .Select(modelName => new { Value = modelName, Text = modelName });
            return DataSourceLoader.Load(items, loadOptions);
        }

        /// <summary>Bridgings the configuration submit.</summary>
        /// <param name="modelReports">The model reports.</param>
        /// <param name="modelDatabase">The model database.</param>
        /// <param name="modelApplication">The model application.</param>
        /// <param name="modelIFRAME">The model iframe.</param>
        /// <param name="modelCORS">The model cors.</param>
        /// <param name="modelAPISettings">The model api settings.</param>
        /// <param name="modelLogging">The model logging.</param>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "Admin")]
        public IActionResult ConfigurationSubmit(ReportsConfigurationOptions modelReports, DatabaseMaintenanceOptions modelDatabase, ApplicationMaintenanceViewModel modelApplication, IFRAMEViewModel modelIFRAME, CORSConfigurationOptions modelCORS, APISettingsOptions modelAPISettings, LoggingCleanUpOptions modelLogging)
        {
            try
            {
                // Each bound section that is not null is turned into a string dictionary and
                // collected under its section name. All of them are saved together by one
                // UpdateConfigurations call.
                IDictionary<string, string> newConfiguration = new Dictionary<string, string>();
                var newConfigs = new Dictionary<string, IDictionary<string, string>>();
                if (modelReports != null)
                {
                    // The queue dashboard and statistics retention values pass through the
                    // ReportsConfigurationOptions normalizers before they are turned into strings.
                    modelReports.QueueDashboardHistoryMinutes = ReportsConfigurationOptions.NormalizeQueueDashboardHistoryMinutes(modelReports.QueueDashboardHistoryMinutes);
                    modelReports.QueueDashboardPollingSeconds = ReportsConfigurationOptions.NormalizeQueueDashboardPollingSeconds(modelReports.QueueDashboardPollingSeconds);
                    modelReports.StatisticsRetentionDays = ReportsConfigurationOptions.NormalizeStatisticsRetentionDays(modelReports.StatisticsRetentionDays);
                    newConfiguration = modelReports.AsStringDictionary(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                    newConfigs["ReportsConfiguration"] = newConfiguration;
                }

                if (modelDatabase != null)
                {
                    newConfiguration = modelDatabase.AsStringDictionary(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                    newConfigs["DatabaseMaintenance"] = newConfiguration;
                }

                if (modelApplication != null)
                {
                    // Maps the view model's Notification2 and NotifyEmails2 onto the options type,
                    // so only the options properties are stored.
                    var model = new ApplicationMaintenanceOptions
                    {
                        Notification = modelApplication.Notification2,
                        NotifyEmails = modelApplication.NotifyEmails2
                    };

                    newConfiguration = model.AsStringDictionary(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                    newConfigs["ApplicationMaintenance"] = newConfiguration;
                }

                if (modelIFRAME != null)
                {
                    // Only AllowedHosts is stored, copied from the view model's AllowedHosts2
                    // field.
                    var model = new IFRAMEConfigurationOptions
                    {
                        AllowedHosts = modelIFRAME.AllowedHosts2
                    };

                    newConfiguration = model.AsStringDictionary(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                    newConfigs["IFRAMEConfiguration"] = newConfiguration;
                }

                if (modelCORS != null)
                {
                    newConfiguration = modelCORS.AsStringDictionary(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                    newConfigs["CORSConfiguration"] = newConfiguration;
                }

                if (modelAPISettings != null)
                {
                    // Reads the stored APISettings first, so keys the form does not edit keep
                    // their current values. When a key is missing, GetExistingApiValue returns the
                    // given fallback. For example, with no stored Beltalor_MaxMessages, "6" is
                    // written.
                    var currentApiSettings = configurationService.GetConfiguration("APISettings") ?? new Dictionary<string, string>();
                    string GetExistingApiValue(string key, string fallback) => currentApiSettings.TryGetValue(key, out var value) ? value : fallback;
                    // The submitted key is encrypted with ApiSettingsSecretProtector before it is
                    // stored.
                    var protectedBeltalorApiKey = ApiSettingsSecretProtector.Protect(modelAPISettings.Beltalor_APIKey, configuration, atRestEncryptionService);
                    // If a key was entered but encryption gave a blank result, the whole save is
                    // stopped. This keeps a blank value from replacing the entered key.
                    if (!string.IsNullOrWhiteSpace(modelAPISettings.Beltalor_APIKey) && string.IsNullOrWhiteSpace(protectedBeltalorApiKey))
                    {
                        throw new InvalidOperationException("Unable to encrypt the Beltalor API key with the current registration settings.");
                    }

                    // The chat, analysis and query models, max tokens, content, streaming and
                    // chunk size come from the form. The remaining keys keep their stored values
                    // or the fallbacks. Numbers use the invariant culture, so the stored text does
                    // not depend on the server's locale.
                    newConfiguration = new Dictionary<string, string> {
                        //API Options
                        { "AllowAPIKeysForVDM", GetExistingApiValue("AllowAPIKeysForVDM", "true") },
                        { "Beltalor_APIKey", protectedBeltalorApiKey },
                        { "Beltalor_model", GetExistingApiValue("Beltalor_model", "gpt-5.4") },
                        { "Beltalor_ChatModel", modelAPISettings.Beltalor_ChatModel },
                        { "Beltalor_AnalysisModel", modelAPISettings.Beltalor_AnalysisModel },
                        { "Beltalor_QueryModel", modelAPISettings.Beltalor_QueryModel },
                        { "Beltalor_temperature", GetExistingApiValue("Beltalor_temperature", "0.2") },
                        { "Beltalor_top_p", GetExistingApiValue("Beltalor_top_p", "1") },
                        { "Beltalor_max_tokens", modelAPISettings.Beltalor_max_tokens.ToString(CultureInfo.InvariantCulture) },
                        { "Beltalor_presence_penalty", GetExistingApiValue("Beltalor_presence_penalty", "0") },
                        { "Beltalor_frequency_penalty",GetExistingApiValue("Beltalor_frequency_penalty", "0") },
                        { "Beltalor_Content", modelAPISettings.Beltalor_Content },
                        { "Beltalor_MaxMessages", GetExistingApiValue("Beltalor_MaxMessages", "6") },
                        { "Beltalor_Streaming", modelAPISettings.Beltalor_Streaming.ToString() },
                        { "Beltalor_KnowledgeChunkSize", modelAPISettings.Beltalor_KnowledgeChunkSize.ToString(CultureInfo.InvariantCulture) },
                    };

                    newConfigs["APISettings"] = newConfiguration;
                }

                if (modelLogging != null)
                {
                    newConfiguration = modelLogging.AsStringDictionary(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                    newConfigs["LoggingCleanUp"] = newConfiguration;
                }

                // All collected sections are saved in one call. A section that was null at binding
                // is not touched.
                configurationService.UpdateConfigurations(newConfigs);
                logger.LogApplication("SettingsController | Configuration Updated", "WebReports", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier), errorId: 365);
                // Shown after the redirect below. The text itself tells the admin that other
                // instances refresh later.
                TempData["ViewMessage"] = "Settings saved and applied. Other application instances may take up to 60 seconds to refresh.";
            }
            catch (Exception e)
            {
                // Any failure, including the encryption check above, is shown as a form-level
                // error on the Configuration view.
                ModelState.AddModelError("", e.Message);
                return View("Configuration");
            }
            // The request redirects after a successful save.
            return RedirectToAction("Configuration");
        }

        /// <summary>
        /// For each uploaded image, the file is saved and its public path replaces the matching
        /// BrandingOptions property. Images that were not uploaded keep the posted value, and a
        /// null files model changes nothing.
        /// </summary>
        private void UploadBrandingFiles(BrandingOptions modelBranding, BrandingImagesViewModel files)
        {
            if (files != null)
            {
                if (files.Favicon16 != null)
                {
                    modelBranding.Favicon16 = SaveBrandingFile(files.Favicon16);
                }
                if (files.Favicon256 != null)
                {
                    modelBranding.Favicon256 = SaveBrandingFile(files.Favicon256);
                }
                if (files.Favicon32 != null)
                {
                    modelBranding.Favicon32 = SaveBrandingFile(files.Favicon32);
                }
                if (files.Favicon64 != null)
                {
                    modelBranding.Favicon64 = SaveBrandingFile(files.Favicon64);
                }
                if (files.LoginImage != null)
                {
                    modelBranding.LoginImage = SaveBrandingFile(files.LoginImage);
                }
                if (files.Logo != null)
                {
                    modelBranding.Logo = SaveBrandingFile(files.Logo);
                }
                if (files.NotificationIcon != null)
                {
                    modelBranding.NotificationIcon = SaveBrandingFile(files.NotificationIcon);
                }
            }
        }

        private string SaveBrandingFile(IFormFile file)
        {
            // The file name comes from BrandingImageUploadValidator. The destination path is built
            // by it too, inside the web root's assets folder.
            var fileName = BrandingImageUploadValidator.ValidateAndGetSafeFileName(file);
            var destinationDirectory = Path.Combine(webHostEnvironment.WebRootPath, "assets");
            // CreateDirectory does nothing when the folder already exists, so this is harmless on
            // later uploads.
            Directory.CreateDirectory(destinationDirectory);
            var destinationPath = BrandingImageUploadValidator.GetContainedDestinationPath(destinationDirectory, fileName);
            // FileMode.Create overwrites an existing file with the same name. FileShare.None locks
            // the file while it is copied.
            using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
            file.CopyTo(fileStream);
            // Returns a root-relative URL with the name escaped. For example, "my logo.png"
            // becomes "/assets/my%20logo.png".
            return "/assets/" + Uri.EscapeDataString(fileName);
        }

        /// <summary>Resets the default configuration.</summary>
        /// <returns>IActionResult.</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "Admin")]
        public IActionResult ResetDefaultReportConfiguration()
        {
            // Called from script, so it returns 200. The TempData message shows on the next page
            // the browser loads.
            configurationService.ResetDefaultReportConfiguration();
            TempData["ViewMessage"] = "Settings restored and applied. Other application instances may take up to 60 seconds to refresh.";
            return Ok();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "Admin")]
        public IActionResult ResetDefaultBrandingConfiguration()
        {
            // Same pattern as the report reset, applied to the branding section.
            configurationService.ResetDefaultBrandingConfiguration();
            TempData["ViewMessage"] = "Branding has been restored.";
            return Ok();
        }
        #endregion //Configuration


        #region TenantsRegistration
        /// <summary> Show Registration Page</summary>
        /// <returns>IActionResult</returns>
        public IActionResult TenantsRegistration()
        {
            // Prefills the page the same way as Registration(): from the stored registration, or
            // else from configuration.
            var model = registrationService.GetRegistration();
            if (model == null)
            {
                model = new RegistrationViewModel();
                model.CompanyId = Convert.ToInt32(configuration.GetSection("Registration:CompanyID").Value);
                model.Key = configuration.GetSection("Registration:LicenseKey").Value;
            }
            return View(model);
        }

        /// <summary> Add new Tenant Registration </summary>
        /// <returns>IActionResult</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult AddNewTenant()
        {
            // Returns the tenant form partial with an empty model for adding a tenant.
            var model = new TenantViewModel();
            return PartialView("Partials/_TenantsRegistrationForm", model);
        }

        /// <summary>Edits the Tenant Registration</summary>
        /// <returns>IActionResult</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult EditTenant(int id)
        {
            // Ids of zero or below are rejected with a 400 before any lookup is made.
            if (id > 0)
            {
                var tenant = registrationTenantsService.GetTenantBy(id);
                return PartialView("Partials/_TenantsRegistrationForm", tenant);
            }
            return BadRequest("We can't get selected tenant details");
        }

        /// <summary>Tenants Registration Updated Submit</summary>
        /// <returns>IActionResult.</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult UpdateTenantRegistration([FromServices] TenantValidator validator, TenantViewModel viewModel)
        {

            try
            {
                // The validator's errors go into ModelState.
                // registrationTenantsService.ValidationException then gets its own check, and
                // anything it throws is reported through the catch as a 400.
                var results = validator.Validate(viewModel);
                results.AddToModelState(ModelState);
                registrationTenantsService.ValidationException(viewModel);

                if (ModelState.IsValid)
                {
                    var UserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
                    // The parent registration supplies the name and email. The tenant form
                    // supplies the company, license key and password.
                    var registration = this.registrationService.GetRegistration(); //client App
                    var registered = false;

                    var reg = new Register
                    {
                        CompanyID = viewModel.CompanyId.ToString(),
                        Key = viewModel.LicenseKey,
                        FirstName = registration.FirstName,
                        LastName = registration.LastName,
                        Email = registration.Email,
                        Password = viewModel.RegistrationPW,
                        Country = "",
                        Developer = 0,
                        Phone = "",
                        Ver = typeof(SettingsController).Assembly.GetName().Version.ToString(),
                    };
                    if (viewModel.UniqueID == null)
                    {
                        // A new GUID is written back to the view model, so the ID sent to the
                        // service is also the one saved with the tenant.
                        reg.UniqueID = Guid.NewGuid().ToString();
                        viewModel.UniqueID = reg.UniqueID;
                    }
                    else
                    {
                        reg.UniqueID = viewModel.UniqueID;
                    }

                    //Several checks done below to see if Tenant information can be used with current valid Parent license otherwise error is generated
                    if (registration.IsOffline)
                    {
                        // Under an offline parent, the tenant is saved with the status text from
                        // the raw parent registration, and no licensing calls are made.
                        var modelR = registrationService.GetRegistration(RawStatus: true);
                        registrationTenantsService.UpdateTenantRegistration(viewModel, UserId, modelR.ViewMessage);
                        logger.LogApplication("RegistrationService | Tenant Registration updated", "Background", errorId: 265);
                        return Ok();

                    }

                    // Both "Successful" and "PC Already Registered" count as registered. Any other
                    // reply is returned at once as a 400 carrying the body text.
                    var client = new HttpClient();
                    var content = new StringContent(JsonConvert.SerializeObject(reg, Newtonsoft.Json.Formatting.Indented), Encoding.UTF8, "application/json"); ;

                    var response = client.PostAsync(licensingServiceOptions.GetEndpoint("RegisterWR"), content).GetAwaiter().GetResult();
                    string result = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (result.Contains("Successful"))
                    {
                        registered = true;
                    }
                    else if (result.Contains("PC Already Registered"))
                    {
                        registered = true;
                    }
                    else
                    {
                        ModelState.AddModelError("", result.ToString());
                        return BadRequest(ModelState.GetFullErrorMessage());
                    }

                    logger.LogApplication("SettingsController | Tenant Registration updated", "WebReports", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier), errorId: 374);
                    if (registered == true)
                    {
                        // Links the tenant's UniqueID to the parent's MasterUniqueID and sends the
                        // email domains, with IsTenant set to false.
                        var dd = new UpdateTenant
                        {
                            CompanyID = viewModel.CompanyId.ToString(),
                            Ver = reg.Ver,
                            UniqueID = viewModel.UniqueID,
                            MasterUniqueID = registration.UniqueID,
                            Domains = viewModel.EmailDomain,
                            IsTenant = false,
                        };

                        //update the Tenant parent
                        client = new HttpClient();
                        content = new StringContent(JsonConvert.SerializeObject(dd, Newtonsoft.Json.Formatting.Indented), Encoding.UTF8, "application/json");

                        response = client.PostAsync(licensingServiceOptions.GetEndpoint("UpdateWRTenant"), content).GetAwaiter().GetResult();
                        result = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        // Matches on "Success", so a body containing "Successful" passes too.
                        if (result.Contains("Success"))
                        {
                            //check if Tenant has valid license – set tenant valid and pass Tenant from client otherwise set the flag to null
                            client = new HttpClient();
                            // Sends the same registration payload to CheckForWRRegistration. Its
                            // reply decides whether the tenant is stored as Active or Inactive,
                            // and either outcome returns Ok.
                            content = new StringContent(JsonConvert.SerializeObject(reg, Newtonsoft.Json.Formatting.Indented), Encoding.UTF8, "application/json");

                            response = client.PostAsync(licensingServiceOptions.GetEndpoint("CheckForWRRegistration"), content).GetAwaiter().GetResult();
                            result = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                            if (result.Contains("WR Already Registered"))
                            {
                                registrationTenantsService.UpdateTenantRegistration(viewModel, UserId, "Active");
                                logger.LogApplication("RegistrationService | Registration Validated", "Background", errorId: 55);
                            }
                            else
                            {
                                registrationTenantsService.UpdateTenantRegistration(viewModel, UserId, "Inactive");
                                logger.LogApplication("RegistrationService | Registration not valid: " + result, "Background", errorId: 175);
                            }

                            return Ok();
                        }
                        else
                        {
                            // Falls through to the final 400, together with any other errors in
                            // ModelState.
                            ModelState.AddModelError("", "Error updating Tenant License information");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ModelState.AddModelError("", e.Message);
            }
            // Also reached when validation fails, returning all collected messages as one string.
            return BadRequest(ModelState.GetFullErrorMessage());
        }

        /// <summary>Deletes the Tenant Registrations </summary>
        /// <returns>IActionResult</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult DeleteTenantRegistration(int id)
        {
            // Ids of zero or below do nothing, yet still return Ok.
            if (id > 0)
            {
                var UserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
                var reg = this.registrationService.GetRegistration();  //client App
                // The parent registration and the stored tenant together build the payload that
                // identifies the tenant to the licensing service.
                var tenant = registrationTenantsService.GetTenantBy(id);
                //REGISTER to delete Tenant user
                var dd = new UpdateTenant
                {
                    CompanyID = tenant.CompanyId.ToString(),
                    Ver = typeof(SettingsController).Assembly.GetName().Version.ToString(),
                    UniqueID = tenant.UniqueID,
                    MasterUniqueID = reg.UniqueID,
                    Domains = tenant.EmailDomain,
                    IsTenant = false,
                };

                // Only online parents notify DeactivateWRTenant. The reply is read but does not
                // stop the local delete that follows.
                if (!reg.IsOffline)
                {
                    var client = new HttpClient();
                    var content = new StringContent(JsonConvert.SerializeObject(dd, Newtonsoft.Json.Formatting.Indented), Encoding.UTF8, "application/json");

                    var response = client.PostAsync(licensingServiceOptions.GetEndpoint("DeactivateWRTenant"), content).GetAwaiter().GetResult();
                    string result = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
                registrationTenantsService.DeleteTenantRegistration(id);
                // The log entry names the tenant by company ID and domains, since the record has
                // already been deleted.
                logger.LogApplication($"SettingsController | Tenant Deleted: {dd.CompanyID}/{dd.Domains}", "WebReports", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier), errorId: 366);
            }
            return Ok();
        }

        /// <summary> Shows list of clients or provides the specified page of results.</summary>
        /// <param name="loadOptions">The loadOptions.</param>
        /// <returns>IEnumerable.</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public object GetTenantsRegistration(DataSourceLoadOptions loadOptions)
        {
            var UserId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
            // The whole tenant list is loaded, and DataSourceLoader then applies the grid's paging
            // and filtering.
            var viewModel = registrationTenantsService.GetTenantsRegistration();
            return DataSourceLoader.Load(viewModel, loadOptions);
        }


        /// <summary>
        ///  Registers the invalid.
        /// </summary>
        /// <returns>Action Result</returns>
        [AllowAnonymous]
        public ActionResult RegistrationInvalid()
        {
            // AllowAnonymous overrides the class-level Admin role, so this page can be shown to
            // users who are not signed in.
            return View();
        }

        #endregion

        #region API Keys
        /// <summary> Show API Keys Screen</summary>
        /// <returns>IActionResult</returns>
        public IActionResult APIKeys()
        {
            return View();
        }

        /// <summary> Show API Key Panel to Add</summary>
        /// <returns>IActionResult</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult AddAPIKey()
        {
            // New keys default to Public permission and the UserSpecific type. The key value is
            // prefilled from GetDefaultKey.
            var model = new APIKeysViewModel()
            {
                PermissionMask = ApiKeyPermission.Public,
                KeyType = ApiKeyType.UserSpecific,
            };
            model.Key = aPIKeysService.GetDefaultKey();
            return PartialView("Partials/_APIKeysForm", model);
        }

        /// <summary>Add API Key Submit</summary>
        /// <returns>IActionResult.</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult AddAPIKeysSubmit(APIKeysViewModel model)
        {
            try
            {
                // Only model-binding validation applies here, because no FluentValidation
                // validator is run for API keys.
                if (ModelState.IsValid)
                {
                    // Records the creator's ID and the local server time.
                    model.CreatedBy = User.FindFirstValue(ClaimTypes.NameIdentifier);
                    model.CreatedOn = DateTime.Now;
                    aPIKeysService.Add(model);
                    logger.LogApplication("SettingsController | Added New API Key", "WebReports", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier), errorId: 367);
                    return Ok();
                }
                return BadRequest();
            }
            catch (Exception ex)
            {
                logger.LogApplication(ex, "Error adding API Key: " + ex.Message,
                    new LogAction { ApplicationType = "WebReports", ErrorId = 368, ErrorType = "Error" });

                // A database update failure is reported as a duplicate name. Any other error is
                // logged and replaced by a generic exception that carries none of the original
                // details.
                if (ex is Microsoft.EntityFrameworkCore.DbUpdateException)
                {
                    return BadRequest("API Key Name already exists!");
                }
                throw new Exception("API Key - error occurred!");
            }
        }

        /// <summary> Show API Key Panel to Edit</summary>
        /// <returns>IActionResult</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult EditAPIKey(int? id)
        {
            // A missing id is looked up as -1. An unknown key throws ArgumentException instead of
            // returning a 400.
            var model = aPIKeysService.GetAPIKey(id ?? -1);
            if (model == null)
            {
                throw new ArgumentException("Can't find API Key");
            }
            return PartialView("Partials/_APIKeysForm", model);
        }

        /// <summary> Edit API Key Submit</summary>
        /// <returns>IActionResult.</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult EditAPIKeysSubmit(APIKeysViewModel model)
        {
            try
            {
                if (ModelState.IsValid)
                {
                    // Stamps the editor's ID and the local time before the update.
                    model.UpdatedBy = User.FindFirstValue(ClaimTypes.NameIdentifier);
                    model.UpdatedOn = DateTime.Now;
                    aPIKeysService.Update(model);
                    logger.LogApplication("SettingsController | Edited API Key", "WebReports", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier), errorId: 370);
                    return Ok();
                }

                return BadRequest();
            }
            catch (Exception ex)
            {
                logger.LogApplication(ex, "Error (AddAPIKeysSubmit): SettingsController | " + ex.Message,
                    new LogAction { ApplicationType = "WebReports", ErrorId = 369, ErrorType = "Error" });

                // Unlike the add action, edit failures return the exception message in the 400
                // body.
                return BadRequest("API Key - error occurred: " + ex.Message);
            }
        }

        /// <summary> Show list of API Keys configured in the table or provides the specified page of results.</summary>
        /// <param name="loadOptions">The loadOptions.</param>
        /// <returns>IEnumerable.</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public object GetAPIKeys(DataSourceLoadOptions loadOptions)
        {
            // The full key list is loaded, then paged and filtered by DataSourceLoader.
            var viewModel = aPIKeysService.GetAPIKeys();
            return DataSourceLoader.Load(viewModel, loadOptions);
        }

        /// <summary>API Key Get Users</summary>
        /// <returns>IEnumerable.</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles="Admin")]
        public object GetUsers(DataSourceLoadOptions loadOptions)
        {
            // Waits for the async user list to finish, then applies the grid's load options.
            var viewModel = managementService.GetUsersAsync().GetAwaiter().GetResult();
            return DataSourceLoader.Load(viewModel, loadOptions);
        }

        /// <summary>Deletes the API Key</summary>
        /// <param name="key">The API Key.</param>
        [HttpPost]
        [HttpDelete]
        [ValidateAntiForgeryToken]
        public void DeleteAPIKey(int key)
        {
            try
            {
                // Keys of zero or below are ignored. A valid key is passed to Delete as a one-item
                // collection.
                if (key > 0)
                {
                    aPIKeysService.Delete([key]);
                    logger.LogApplication("SettingsController | Deleted API Key", "WebReports", userId: User?.FindFirstValue(ClaimTypes.NameIdentifier), errorId: 371);
                }
            }
            catch (Exception ex)
            {
                // Logs the error and rethrows the same exception, so the caller gets an error
                // response. On success this void action returns an empty 200.
                logger.LogApplication(ex, "Error (DeleteAPIKey): SettingsController | " + ex.Message,
                   new LogAction { ApplicationType = "WebReports", ErrorId = 372, ErrorType = "Error" });
                throw;
            }
        }
        #endregion
    }
}
