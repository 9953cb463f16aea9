/*
 * Decrypts the Okta settings in place. When the bound options are flagged as encrypted, four
 * fields are each decrypted with a key made by concatenating the registration company ID and
 * license key. The flag is then cleared.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models.Options;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Services
{
	public class DecryptOktaOptionsService : IDecryptOktaOptionsService
	{
		private readonly IEncryptionService encryptionService;
		private readonly IOptions<OktaOptions> options;
		private readonly IOptions<RegistrationOptions> registrationOptions;

		public DecryptOktaOptionsService(IOptions<OktaOptions> options, IEncryptionService encryptionService, IOptions<RegistrationOptions> registrationOptions)
		{
			this.encryptionService = encryptionService;
			this.options = options;
			this.registrationOptions = registrationOptions;
		}

		public IOptions<OktaOptions> Decrypt()
		{
			if (options.Value.Encrypted)
			{
				options.Value.APIToken = encryptionService.Decrypt(options.Value.APIToken, registrationOptions.Value.CompanyID + registrationOptions.Value.LicenseKey);
				options.Value.ClientId = encryptionService.Decrypt(options.Value.ClientId, registrationOptions.Value.CompanyID + registrationOptions.Value.LicenseKey);
				options.Value.ClientSecret = encryptionService.Decrypt(options.Value.ClientSecret, registrationOptions.Value.CompanyID + registrationOptions.Value.LicenseKey);
				options.Value.OktaDomain = encryptionService.Decrypt(options.Value.OktaDomain, registrationOptions.Value.CompanyID + registrationOptions.Value.LicenseKey);
				// Clearing the flag stops a second call on the same options object from decrypting
				// values that are already plain text.
				options.Value.Encrypted = false;
			}
			return options;
		}
	}
}
