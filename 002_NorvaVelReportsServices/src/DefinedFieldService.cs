/*
 * Manages defined fields and the per-user values attached to them, reading and writing through the
 * database context. When the EncryptUDFs setting is true, per-user values are encrypted on write
 * and decrypted on read by the at-rest encryption service. The key material is a passphrase built
 * from the user ID, the Registration company ID and license key, and the field ID, plus a
 * "fieldId|userId" scope. A value that fails to decrypt is replaced by the text "Incorrect Key".
 * The acting user's ID is captured once at construction and used only in the log entries written
 * after each change.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.DefineFields;
using NorvaVel.Reports.Database;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Security.Claims;

namespace NorvaVel.Reports.Services
{
	public class DefinedFieldService : IDefinedFieldService
	{
		private readonly ILogger<DatabaseMaintenance> logger;
		private readonly WebReportsDatabaseContext dbContext;
		private readonly IHttpContextAccessor httpContext;
		private readonly IEncryptionService encryptionService;
		private readonly IAtRestEncryptionService atRestEncryptionService;
		private readonly IConfiguration config;
		/// <summary>
		/// Taken from the NameIdentifier claim. It stays null when there is no HTTP context or no
		/// signed-in user.
		/// </summary>
		private string? currentUserId;

		public DefinedFieldService(ILogger<DatabaseMaintenance> logger, WebReportsDatabaseContext dbContext, IHttpContextAccessor httpContext,
			IConfiguration config, IEncryptionService encryptionService, IAtRestEncryptionService atRestEncryptionService)
		{
			this.dbContext = dbContext;
			this.logger = logger;
			this.httpContext = httpContext;
			this.encryptionService = encryptionService;
			this.atRestEncryptionService = atRestEncryptionService;
			this.config = config;
			this.currentUserId = httpContext?.HttpContext?.User?.FindFirstValue(ClaimTypes.NameIdentifier);
		}

		public IEnumerable<DefinedField> GetAll()
		{
			return dbContext.DefinedFields.ToList();
		}

		public IEnumerable<DefinedField> GetAll(string userId)
		{
			var encryptUDFs = config.GetValue<bool>("EncryptUDFs");
			// A null or empty user ID falls back to the plain list of every defined field.
			if (string.IsNullOrEmpty(userId))
			{
				return GetAll();
			}

			if (encryptUDFs)
			{
				// AsNoTracking matters because decrypted plaintext is written into these entities.
				// Untracked entities keep a later SaveChanges from storing plaintext over the
				// ciphertext. The filtered Include loads only this user's values.
				var definedFields = dbContext.DefinedFields.AsNoTracking().Include(u => u.UserDefinedFields.Where(ui => ui.UserId == userId)).ToList();

				foreach (var definedField in definedFields)
				{
					foreach (var userDefined in definedField.UserDefinedFields)
					{
						var legacyPassphrase = BuildLegacyPassphrase(userId, userDefined.DefinedFieldId);
						var legacyScope = $"{userDefined.DefinedFieldId}|{userId}";
						var decryptionResult = atRestEncryptionService.Decrypt(userDefined.Value, legacyPassphrase, EncryptionPurpose.UserDefinedField, legacyScope);
						if (decryptionResult.Succeeded)
						{
							userDefined.Value = decryptionResult.Plaintext;
						}
						else
						{
							// A failed decryption gives the marker text instead of throwing, so
							// one bad value does not stop the remaining values from loading.
							userDefined.Value = "Incorrect Key";
						}
					}
				}

				return definedFields;
			}
			else
			{
				// Without encryption the stored values are returned as they are, from a tracked
				// query.
				return dbContext.DefinedFields.Include(u => u.UserDefinedFields.Where(ui => ui.UserId == userId)).ToList();
			}
		}

		public IEnumerable<UserDefinedField> GetUserDefinedField(string userId)
		{
			var encryptUDFs = config.GetValue<bool>("EncryptUDFs");
			// Untracked for the same reason as in GetAll: the values are overwritten with
			// plaintext in memory.
			var list = dbContext.UserDefinedFields.AsNoTracking().Where(d => d.UserId == userId).ToList();
			if (encryptUDFs)
			{
				foreach (var userDefined in list)
				{
					var legacyPassphrase = BuildLegacyPassphrase(userId, userDefined.DefinedFieldId);
					var legacyScope = $"{userDefined.DefinedFieldId}|{userId}";
					var decryptionResult = atRestEncryptionService.Decrypt(userDefined.Value, legacyPassphrase, EncryptionPurpose.UserDefinedField, legacyScope);
					if (decryptionResult.Succeeded)
					{
						userDefined.Value = decryptionResult.Plaintext;
					}
					else
					{
						userDefined.Value = "Incorrect Key";
					}
				}
			}
			return list;
		}

		public IEnumerable<DefinedField> GetAllFor(string userId)
		{
			// Only null short-circuits. An empty string still goes to the query.
			if (userId == null)
			{
				return new List<DefinedField>();
			}
			// Projects each of the user's value rows to its parent field, so a field appears once
			// for every value row the user has for it.
			return dbContext.UserDefinedFields.AsQueryable().Where(u => u.UserId == userId).Select(s => s.DefinedField).ToList();
		}

		public void AddDefineField(string name, string queryId, string description)
		{
			var newDefinedField = new DefinedField { Name = name, Description = description, QueryIdentifier = queryId };

			dbContext.DefinedFields.Add(newDefinedField);
			dbContext.SaveChanges();
			logger.LogApplication("DefinedFieldService | Added defined field: " + name + " ", "WebReports", null, currentUserId);
		}

		public void UpdateDefineField(int id, string name, string queryId, string description)
		{
			// An unknown id is ignored: nothing is saved or logged.
			var defineField = dbContext.DefinedFields.FirstOrDefault(f => f.Id == id);

			if (defineField != null)
			{
				defineField.Name = name;
				defineField.QueryIdentifier = queryId;
				defineField.Description = description;
				dbContext.SaveChanges();
				logger.LogApplication("DefinedFieldService | Updated defined field: " + name + " ", "WebReports", null, currentUserId);
			}
		}

		/// <summary>
		/// Delete Define Field with id
		/// </summary>
		/// <param name="id">Id of Define Field</param>
		public void Delete(int id)
		{
			// The per-user values are loaded with the field so they are removed in the same
			// SaveChanges as the field row.
			var defineField = dbContext.DefinedFields.Include(i => i.UserDefinedFields).FirstOrDefault(f => f.Id == id);

			if (defineField != null)
			{
				if (defineField.UserDefinedFields.Any())
				{
					dbContext.UserDefinedFields.RemoveRange(defineField.UserDefinedFields);
				}
				dbContext.DefinedFields.Remove(defineField);
				dbContext.SaveChanges();
				logger.LogApplication("DefinedFieldService | Deleted defined field: " + defineField.Name + " ", "WebReports", null, currentUserId);
			}
		}

		public void DeleteUserDefinedFieldsFrom(string userId)
		{
			List<UserDefinedField> definedFields = dbContext.UserDefinedFields.AsQueryable().Where(d => d.UserId == userId).ToList();
			var user = dbContext.Users.AsQueryable().Where(d => d.Id == userId).FirstOrDefault();
			// If the user has no values, nothing is saved or logged.
			if (definedFields.Any())
			{
				dbContext.UserDefinedFields.RemoveRange(definedFields);
				dbContext.SaveChanges();
				logger.LogApplication("DefinedFieldService | Deleted defined fields from user: " + user.UserName + " ", "WebReports", null, currentUserId);
			}
		}

		public void AddUserDefinedFieldsToUser(string userId, int defineFieldId, string value)
		{
			// A null value is stored as empty text, so encryption and the Value column get a
			// string.
			if (value == null)
			{
				value = string.Empty;
			}

			var encryptUDFs = config.GetValue<bool>("EncryptUDFs");
			if (encryptUDFs)
			{
				// The passphrase and scope must be built exactly as on the read paths. Otherwise
				// the stored value will not decrypt there and reads back as "Incorrect Key".
				var legacyPassphrase = BuildLegacyPassphrase(userId, defineFieldId);
				var legacyScope = $"{defineFieldId}|{userId}";
				value = atRestEncryptionService.Encrypt(value, legacyPassphrase, EncryptionPurpose.UserDefinedField, legacyScope);
			}
			var definedField = new UserDefinedField() { DefinedFieldId = defineFieldId, UserId = userId, Value = value };
			var user = dbContext.Users.AsQueryable().Where(d => d.Id == userId).FirstOrDefault();

			// Each call adds a new row. It does not update an existing value for the same user and
			// field.
			dbContext.UserDefinedFields.Add(definedField);
			dbContext.SaveChanges();
			logger.LogApplication("DefinedFieldService | Added defined fields to user: " + user.UserName + " ", "WebReports", null, currentUserId);
		}

		/// <summary>
		/// Example: user "u1", company ID "C", license key "K" and field 7 give "u1CK7". A missing
		/// setting adds nothing to the text.
		/// </summary>
		private string BuildLegacyPassphrase(string userId, int definedFieldId)
		{
			var registrationSection = config.GetSection("Registration");
			return $"{userId}{registrationSection.GetSection("CompanyID").Value + registrationSection.GetSection("LicenseKey").Value}{definedFieldId}";
		}
	}
}
