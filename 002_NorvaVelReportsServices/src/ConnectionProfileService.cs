/*
 * Stores and reads database connection settings for reports. Each profile row keeps its settings
 * as one delimited string, encrypted at rest, and profiles marked private also keep encrypted
 * credentials for each user. Writes build that string from view-model fields in a fixed order and
 * encrypt it with the registration key, a purpose, and a context made from the row id (or id and
 * user id for private rows). Reads decrypt with the same three values and split the result back by
 * position in MapItems and MapPrivateItems. The current user id is captured once at construction
 * and is used only when a private profile is loaded by name.
 */
using AutoMapper;
using NorvaVel.Reports.Core.Interfaces;
using DevExpress.DataAccess;
using System.Net;
using Microsoft.Extensions.Configuration;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Database;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using static Microsoft.AspNetCore.Http.StatusCodes;
using NorvaVel.Reports.Core.Models.Connections;
using NorvaVel.Reports.Database.Entities;

namespace NorvaVel.Reports.Services
{
	public class ConnectionProfileService : IConnectionProfileService
    {
        /// <summary>
        /// EF context over the ConnectionProfiles and ConnectionPrivate tables; each write method
        /// calls SaveChanges on it directly.
        /// </summary>
        private readonly WebReportsDatabaseContext dbContext;
        private readonly ILogger<ConnectionProfileService> logger;
        private readonly IMapper mapper;
        private readonly IEncryptionService encryptionService;
        /// <summary>
        /// Does all encryption and decryption here. Decrypt must receive the same key, purpose and
        /// context string that Encrypt used, so the context formats built below must stay identical
        /// between writers and readers.
        /// </summary>
        private readonly IAtRestEncryptionService atRestEncryptionService;
        private readonly IEncryptionServiceCBC encryptionServiceCBC;
        private readonly IConfiguration configuration;
        private readonly IAvailableReports availableReports;
        private readonly IHttpContextAccessor httpContext;
        /// <summary>
        /// Key passed to every encrypt and decrypt call. Changing either configuration value makes
        /// stored Data fail to decrypt, and the readers then leave the fields unmapped rather than
        /// throwing.
        /// </summary>
        private readonly string registrationKey;
        /// <summary>
        /// Read once when the service is built, so it reflects the request that created this
        /// instance; it is null when there is no HttpContext, user or NameIdentifier claim.
        /// </summary>
        private readonly string currentUserId;

        public ConnectionProfileService(WebReportsDatabaseContext dbContext,
            IMapper mapper,
            IEncryptionService encryptionService,
            IAtRestEncryptionService atRestEncryptionService,
            IEncryptionServiceCBC encryptionServiceCBC,
            IConfiguration configuration,
            IAvailableReports availableReports,
            IHttpContextAccessor httpContext,
            ILogger<ConnectionProfileService> logger)
        {
            this.dbContext = dbContext;
            this.logger = logger;
            this.mapper = mapper;
            this.encryptionService = encryptionService;
            this.atRestEncryptionService = atRestEncryptionService;
            this.encryptionServiceCBC = encryptionServiceCBC;
            this.configuration = configuration;
            this.availableReports = availableReports;
            this.httpContext = httpContext;
            // The null-conditional chain lets the service be built outside a request without
            // throwing.
            currentUserId = httpContext?.HttpContext?.User?.FindFirstValue(ClaimTypes.NameIdentifier);
            // The key is the CompanyID value followed directly by the LicenseKey value from the
            // Registration section, with no separator.
            registrationKey = configuration.GetSection("Registration").GetSection("CompanyID").Value + configuration.GetSection("Registration").GetSection("LicenseKey").Value;
        }

        /// <summary>
        /// Produces a lightweight id/name/description list, with the description taken from the
        /// decrypted database name; it returns an empty list when the table has no rows.
        /// </summary>
        public async Task<IEnumerable<Item>> GetAvailableConnectionProfilesAsync()
        {
            var connectionProfiles = await dbContext.ConnectionProfiles.AsQueryable().ToListAsync().ConfigureAwait(false);
            List<Item> returnResults = new();
            if (connectionProfiles is not null && connectionProfiles.Any())
            {
                connectionProfiles.ForEach(c =>
                {
                    var viewModel = mapper.Map<ConnectionProfileViewModel>(c);
                    // Rows without Data skip decryption, so Database stays whatever the mapper
                    // produced.
                    if (c.Data is not null)
                    {
                        MapItems(viewModel, c);
                    }
                    // The numeric id is turned into a string for the Item contract.
                    returnResults.Add(new Item() { Id = c.ConnectionProfileId.ToString(), Name = c.ProfileName, Description = viewModel.Database });
                });
            }

            return returnResults;
        }

        /// <summary>
        /// Maps every row, then overlays decrypted settings. The loop pairs view model N with row N
        /// by a running index, so it relies on the mapped sequence keeping the list's order.
        /// </summary>
        public async Task<IEnumerable<ConnectionProfileViewModel>> GetConnectionProfilesAsync()
        {
            var connectionProfiles = await dbContext.ConnectionProfiles.AsQueryable().ToListAsync().ConfigureAwait(false);
            var viewModels = mapper.Map<IEnumerable<ConnectionProfileViewModel>>(connectionProfiles);

            var index = 0;
            foreach (var viewModel in viewModels)
            {
                if (connectionProfiles[index].Data is not null)
                {
                    MapItems(viewModel, connectionProfiles[index]);
                }
                index++;
            }
            return viewModels;
        }

        /// <summary>
        /// Projects only id and name in the query itself, sorted by name, so no settings are
        /// decrypted.
        /// </summary>
        public async Task<IEnumerable<ConnectionProfileSelectionViewModel>> GetConnectionProfileSelectionsAsync()
        {
            return await dbContext.ConnectionProfiles
                .AsNoTracking()
                .OrderBy(connection => connection.ProfileName)
                .Select(connection => new ConnectionProfileSelectionViewModel
                {
                    ConnectionProfileId = connection.ConnectionProfileId,
                    ProfileName = connection.ProfileName
                })
                .ToListAsync()
                .ConfigureAwait(false);
        }

        public async Task<IEnumerable<ConnectionProfileSummaryViewModel>> GetConnectionProfileSummariesAsync()
        {
            // Keep the returned summary contract free of connection material even
            // though the source rows still carry legacy encrypted settings state.
            var connectionProfiles = await dbContext.ConnectionProfiles
                .AsNoTracking()
                .ToListAsync()
                .ConfigureAwait(false);

            // Capacity is set to the row count because exactly one summary is added per row.
            var summaries = new List<ConnectionProfileSummaryViewModel>(connectionProfiles.Count);
            foreach (var connectionProfile in connectionProfiles)
            {
                // A fresh view model is used, so any field the settings do not supply stays at its
                // default instead of coming from the mapper.
                var mappedSummary = new ConnectionProfileViewModel();
                if (connectionProfile.Data is not null)
                {
                    MapItems(mappedSummary, connectionProfile);
                }

                summaries.Add(new ConnectionProfileSummaryViewModel
                {
                    ConnectionProfileId = connectionProfile.ConnectionProfileId,
                    ProfileName = connectionProfile.ProfileName,
                    ConnectionType = mappedSummary.ConnectionType,
                    IsPrivate = connectionProfile.IsPrivate,
                    Database = mappedSummary.Database,
                    DSN = mappedSummary.DSN,
                    DataServiceConnector = mappedSummary.DataServiceConnector
                });
            }

            return summaries;
        }

        /// <summary>
        /// Inserts a profile and stores its encrypted settings. The insert, encryption,
        /// verification and second save all run in one transaction, and the generated id is written
        /// back to the caller's view model.
        /// </summary>
        public void AddConnectionProfiles(ConnectionProfileViewModel connectionProfile)
        {
            try
            {

                // Shared credentials are cleared before the settings string is built, so a private
                // profile stores empty user name and password segments; string.Join writes null as
                // an empty string.
                if (connectionProfile.IsPrivate)
                {
                    // Clear all user information from the public record
                    connectionProfile.UserName = null;
                    connectionProfile.Password = null;
                }

                // This connection type has no slots of its own for APIKey, ReportName and
                // Parameters, so it reuses the UserName, Password and SelectProduct slots.
                // MapItems copies slots 2, 3 and 11 back into both pairs. This runs after the
                // private clearing, so non-null values here are still stored.
                if (connectionProfile.ConnectionType == "InterProse ACE")
                {
                    // move the values that are in the interprose API ui fields so they are not lost when mapping
                    if (connectionProfile.APIKey is not null)
                    {
                        connectionProfile.UserName = connectionProfile.APIKey;
                    }
                    if (connectionProfile.ReportName is not null)
                    {
                        connectionProfile.Password = connectionProfile.ReportName;
                    }
                    if (connectionProfile.Parameters is not null)
                    {
                        connectionProfile.SelectProduct = connectionProfile.Parameters;
                    }
                }

                // The join that follows fixes segment positions 0 to 17, which MapItems reads by
                // index. Any new field has to be appended at the end to keep existing rows
                // readable. Booleans are written through ToString as True or False, which
                // Convert.ToBoolean parses back.
                var newConnectionProfile = mapper.Map<ConnectionProfile>(connectionProfile);

                // encrypt the settings string
                var dataString = string.Join("!|!", connectionProfile.Server, connectionProfile.Database,
                    connectionProfile.UserName, connectionProfile.Password, connectionProfile.TrustedConnection,
                    connectionProfile.ConnectionType, connectionProfile.UseDataServiceConnector,
                    connectionProfile.DataServiceConnector, connectionProfile.DataServiceValues, connectionProfile.TLSSL,
                    connectionProfile.DSN, connectionProfile.SelectProduct, connectionProfile.QuickLogon,connectionProfile.Schema, connectionProfile.Organization, connectionProfile.ClientId, connectionProfile.Encrypted,
                    connectionProfile.TrustServerCertificate);
                // The transaction covers both saves, so a failed encryption or verification after
                // the first insert leaves no row behind.
                using var transaction = dbContext.Database.BeginTransaction();
                // No ciphertext can be made yet because the id is part of the encryption context
                // and only exists after the first SaveChanges.
                newConnectionProfile.Data = null;
                dbContext.ConnectionProfiles.Add(newConnectionProfile);
                dbContext.SaveChanges();
                // Copies the generated id back so the caller sees which row was created.
                connectionProfile.ConnectionProfileId = newConnectionProfile.ConnectionProfileId;

                // The context is the id as a decimal string, for example "42" for profile 42;
                // MapItems builds the same string when reading.
                var context = newConnectionProfile.ConnectionProfileId.ToString();
                newConnectionProfile.Data = atRestEncryptionService
                    .Encrypt(dataString, registrationKey, EncryptionPurpose.ConnectionProfile, context);
                // A round-trip decrypt that fails throws an InvalidOperationException. The
                // transaction is then disposed without Commit, which undoes the insert before the
                // catch block logs and rethrows.
                VerifyAtRest(
                    newConnectionProfile.Data,
                    dataString,
                    EncryptionPurpose.ConnectionProfile,
                    context);
                dbContext.SaveChanges();
                // Commit is reached only after the verified Data has been saved.
                transaction.Commit();
            }
            catch (Exception exception)
            {
                // Logs through the application logger, then the bare throw rethrows with the
                // original stack trace.
                logger.LogApplication(exception, "Error : ConnectionProfileService | " + exception.Message, new LogAction() { ApplicationType = "Executions", ErrorType = "Error" });
                throw;
            }
        }

        /// <summary>
        /// Overwrites an existing profile and re-encrypts its settings. An id that matches no row
        /// does nothing and raises no error.
        /// </summary>
        public void UpdateConnectionProfiles(ConnectionProfileViewModel connectionProfile)
        {
            try
            {
                // The entity is fetched with tracking, so the mapper's changes and the new Data
                // are saved by the single SaveChanges below.
                var connectionProfileToUpdate = dbContext.ConnectionProfiles.FirstOrDefault(c => c.ConnectionProfileId == connectionProfile.ConnectionProfileId);
                if (connectionProfileToUpdate is not null)
                {
                    // Applies the same credential clearing and slot moves as the add path, so both
                    // writers produce the same segment layout.
                    if (connectionProfile.IsPrivate)
                    {
                        // Clear all user information from the public record
                        connectionProfile.UserName = null;
                        connectionProfile.Password = null;
                    }

                    if (connectionProfile.ConnectionType == "InterProse ACE")
                    {
                        // move the values that are in the interprose API ui fields so they are not lost when mapping
                        if (connectionProfile.APIKey is not null)
                        {
                            connectionProfile.UserName = connectionProfile.APIKey;
                        }
                        if (connectionProfile.ReportName is not null)
                        {
                            connectionProfile.Password = connectionProfile.ReportName;
                        }
                        if (connectionProfile.Parameters is not null)
                        {
                            connectionProfile.SelectProduct = connectionProfile.Parameters;
                        }
                    }

                    // Mapping into the tracked instance returns that same object, so the changes
                    // are made on the tracked entity.
                    var updatedConnectionProfile = mapper.Map(connectionProfile, connectionProfileToUpdate);

                    // encrypt the settings string
                    var dataString = string.Join("!|!", connectionProfile.Server, connectionProfile.Database,
                        connectionProfile.UserName, connectionProfile.Password, connectionProfile.TrustedConnection,
                        connectionProfile.ConnectionType, connectionProfile.UseDataServiceConnector,
                        connectionProfile.DataServiceConnector, connectionProfile.DataServiceValues, connectionProfile.TLSSL,
                        connectionProfile.DSN, connectionProfile.SelectProduct, connectionProfile.QuickLogon, connectionProfile.Schema, connectionProfile.Organization, connectionProfile.ClientId, connectionProfile.Encrypted,
                        connectionProfile.TrustServerCertificate);

                    // The row id already exists, so a single encrypt and save are enough, with the
                    // same id-string context as the add path.
                    updatedConnectionProfile.Data = atRestEncryptionService.Encrypt(
                        dataString,
                        registrationKey,
                        EncryptionPurpose.ConnectionProfile,
                        connectionProfileToUpdate.ConnectionProfileId.ToString());
                    dbContext.SaveChanges();
                }
            }
            catch (Exception exception)
            {
                logger.LogApplication(exception, "Error : ConnectionProfileService | " + exception.Message, new LogAction() { ApplicationType = "Executions", ErrorType = "Error" });
                throw;
            }
        }

        /// <summary>
        /// Removes a profile by id; a missing id is ignored.
        /// </summary>
        public void DeleteConnectionProfiles(int connectionProfileId)
        {
            try
            {
                var connectionProfile = dbContext.ConnectionProfiles.FirstOrDefault(c => c.ConnectionProfileId == connectionProfileId);
                if (connectionProfile is not null)
                {
                    dbContext.ConnectionProfiles.Remove(connectionProfile);
                    dbContext.SaveChanges();
                }
            }
            catch (Exception exception)
            {
                logger.LogApplication(exception, "Error : ConnectionProfileService | " + exception.Message, new LogAction() { ApplicationType = "Executions", ErrorType = "Error" });
                throw;
            }
        }

        /// <summary>
        /// Decrypts a row's settings and assigns them by position. When decryption fails, a
        /// placeholder without the delimiter is used, which splits into one element, so the length
        /// guard skips every assignment and the view model keeps its mapped values. It returns the
        /// same view model it was given.
        /// </summary>
        private ConnectionProfileViewModel MapItems(ConnectionProfileViewModel viewModel, ConnectionProfile connectionProfile)
        {
            var decryptionResult = atRestEncryptionService.Decrypt(
                connectionProfile.Data,
                registrationKey,
                EncryptionPurpose.ConnectionProfile,
                connectionProfile.ConnectionProfileId.ToString());
            var plaintextSettings = decryptionResult.Succeeded ? decryptionResult.Plaintext! : "Incorrect Key";
            var settings = plaintextSettings.Split("!|!");

            // More than one segment is treated as a full settings string, and indexes 0 to 15 are
            // read from here.
            if (settings.Length > 1)
            {
                viewModel.Server = settings[0];
                viewModel.Database = settings[1];
                viewModel.UserName = settings[2];
                viewModel.Password = settings[3];
                // Convert.ToBoolean accepts True or False in any letter case, which matches what
                // bool.ToString wrote.
                viewModel.TrustedConnection = Convert.ToBoolean(settings[4]);
                viewModel.ConnectionType = settings[5];
                viewModel.UseDataServiceConnector = Convert.ToBoolean(settings[6]);
                viewModel.DataServiceConnector = settings[7];
                viewModel.DataServiceValues = settings[8];
                viewModel.TLSSL = Convert.ToBoolean(settings[9]);
                viewModel.DSN = settings[10];
                viewModel.SelectProduct = settings[11];
                viewModel.QuickLogon = Convert.ToBoolean(settings[12]);
                viewModel.Schema = Convert.ToBoolean(settings[13]);
                viewModel.Organization = settings[14];
                viewModel.ClientId = settings[15];
                // Slots 2, 3 and 11 are copied again into the API fields, undoing the slot moves
                // made on save, so the special connection type's form refills.
                viewModel.APIKey = settings[2];
                viewModel.ReportName = settings[3];
                viewModel.Parameters = settings[11];
            }

            // A string with fewer than 18 segments leaves Encrypted and TrustServerCertificate at
            // whatever values the view model already had.
            if (settings.Length >= 18)
            {
                viewModel.Encrypted = Convert.ToBoolean(settings[16]);
                viewModel.TrustServerCertificate = Convert.ToBoolean(settings[17]);
            }

            return viewModel;
        }

        /// <summary>
        /// Overlays one user's private credentials. The context joins profile id and user id with a
        /// bar, for example "7|u1" for profile 7 and user u1, and it must match the context built
        /// in UpdateConnectionPrivate. A failed decrypt leaves UserName and Password unchanged.
        /// </summary>
        private void MapPrivateItems(ConnectionProfileViewModel viewModel, ConnectionPrivate privateConnection)
        {
            var context = $"{privateConnection.ConnectionProfileId}|{privateConnection.UserId}";
            var decryptionResult = atRestEncryptionService.Decrypt(
                privateConnection.Data,
                registrationKey,
                EncryptionPurpose.ConnectionPrivate,
                context);
            var plaintextSettings = decryptionResult.Succeeded ? decryptionResult.Plaintext! : "Incorrect Key";
            var settings = plaintextSettings.Split("!|!");

            if (settings.Length > 1)
            {
                viewModel.UserName = settings[0];
                viewModel.Password = settings[1];
            }
        }

        /// <summary>
        /// Loads a profile by id. It returns null when the id is missing, and it does not apply
        /// private credentials; only the name overload does that.
        /// </summary>
        public ConnectionProfileViewModel GetConnectionProfile(int connectionProfileId)
        {
            var connectionProfile = dbContext.ConnectionProfiles.FirstOrDefault(c => c.ConnectionProfileId == connectionProfileId);

            if (connectionProfile is null)
                return null!;

            var viewModel = mapper.Map<ConnectionProfileViewModel>(connectionProfile);

            if (connectionProfile.Data is not null)
                MapItems(viewModel, connectionProfile);

            return viewModel;
        }

        /// <summary>
        /// Loads a profile by name, or by numeric id as a fallback, decrypts its settings, and for
        /// private profiles replaces the credentials with the current user's own.
        /// </summary>
        public ConnectionProfileViewModel GetConnectionProfile(string connectionProfileName)
        {
            var connection = dbContext.ConnectionProfiles.FirstOrDefault(c => c.ProfileName == connectionProfileName);

            // A name that matches no profile is retried as an id when it parses as an integer;
            // any other text skips the retry and returns null.
            if (connection is null && int.TryParse(connectionProfileName, out var connectionProfileId))
            {
                // try looking up the connection by what is now the ID rather than name
                // this is mostly just for backwards compatibility with old reports, newer ones should be well adhered to converstions via ID
                connection = dbContext.ConnectionProfiles.FirstOrDefault(c => c.ConnectionProfileId == connectionProfileId);
            }

            // Null means neither the name nor the id fallback found a row.
            if (connection is null)
                return null!;

            var viewModel = mapper.Map<ConnectionProfileViewModel>(connection);

            if (connection.Data is not null)
                MapItems(viewModel, connection);

            // Check if the connection is set to private
            // If so look up the correct user connection and override/append the data
            if (connection.IsPrivate)
            {
                // The lookup is keyed by profile id and the user id captured at construction.
                var privateConnection = dbContext.ConnectionPrivate.FirstOrDefault(p => p.ConnectionProfileId == connection.ConnectionProfileId && p.UserId == currentUserId);

                // A missing private row stops the load with a message that points the user to the
                // page where private credentials are set.
                if (privateConnection is null)
                    throw new Exception("The report's Connection Profile is marked as private and it's missing configuration. Please configure your private connection in the Private Connections page located in the Reports section.");

                // Replaces the empty shared credentials with this user's decrypted user name and
                // password.
                MapPrivateItems(viewModel, privateConnection);
            }

            return viewModel;
        }

        /// <summary>
        /// Decrypts freshly protected data and compares it to the original ordinally, throwing when
        /// decryption fails or the text differs by even one character.
        /// </summary>
        private void VerifyAtRest(
            string protectedValue,
            string plaintext,
            EncryptionPurpose purpose,
            string context)
        {
            var verification = atRestEncryptionService.Decrypt(protectedValue, registrationKey, purpose, context);
            if (!verification.Succeeded || !string.Equals(verification.Plaintext, plaintext, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("At-rest encryption verification failed.");
            }
        }

        /// <summary>
        /// Replaces the host part of the Server value with its first DNS address, keeping any port
        /// and instance. It handles host, host:port, host\instance and host:port\instance; for
        /// example "dbhost:1433\SQLEXPRESS" becomes the resolved address followed by
        /// ":1433\SQLEXPRESS". An empty Server returns an empty string. Dns.GetHostEntry is a
        /// blocking call.
        /// </summary>
        public string ResolveIP(ConnectionProfileViewModel viewModel)
        {
            if (string.IsNullOrEmpty(viewModel.Server))
            {
                return "";
            }

            // The colon is checked first, so a value with both a port and an instance takes this
            // branch, not the backslash one.
            if (viewModel.Server.Contains(":"))
            {
                // RemoveEmptyEntries drops empty pieces, so the host is always element 0 and the
                // part after the colon is element 1.
                var hostname = viewModel.Server.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                var port = "";
                var instance = "";

                if (hostname[1].Contains("\\"))
                {
                    var portInstance = hostname[1].Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                    port = portInstance[0];
                    instance = portInstance[1];
                    // The first entry of AddressList is used, so which address family comes back
                    // depends on the resolver's order.
                    return $"{Dns.GetHostEntry(hostname[0]).AddressList[0].ToString()}:{port}\\{instance}";
                }
                else
                {
                    port = hostname[1];
                    return Dns.GetHostEntry(hostname[0]).AddressList[0].ToString() + ":" + port;
                }
            }
            else if (viewModel.Server.Contains("\\"))
            {
                // With no port, the text after the backslash is passed through unchanged as the
                // instance name.
                var hostname = viewModel.Server.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);

                var instance = hostname[1];
                return Dns.GetHostEntry(hostname[0]).AddressList[0].ToString() + "\\" + instance;
            }
            // A bare host is replaced entirely by its first resolved address.
            return Dns.GetHostEntry(viewModel.Server).AddressList[0].ToString();
        }

        // Private Connections

        public async Task<bool> UserHasPrivateConnectionsAsync(string userId)
        {
            // True when any report assigned to the user uses a private connection.
            var reportAssignments = await availableReports.GetReportsAssignmentsAsync(userId, true);
            return reportAssignments.Any(r => r.IsConnectionPrivate);
        }

        /// <summary>
        /// Lists one entry for each private profile the user's reports use. Saved credentials are
        /// shown masked, and profiles without a saved row get negative placeholder ids. It returns
        /// an empty list when no assigned report uses a private connection.
        /// </summary>
        public async Task<IEnumerable<ConnectionPrivateViewModel>> GetUserPrivateConnectionsAsync(string userId)
        {
            var reportAssignments = await availableReports.GetReportsAssignmentsAsync(userId, true);
            if (reportAssignments.Any(r => r.IsConnectionPrivate))
            {
                var connections = new List<ConnectionPrivateViewModel>();
                // Distinct on the anonymous type compares both id and name by value, so repeated
                // assignments of the same profile collapse into one entry.
                var privateProfiles = reportAssignments
                    .Where(r => r.IsConnectionPrivate)
                    .Select(c => new { ConnectionId = c.ConnectionId, ConnectionName = c.ConnectionName })
                    .Distinct()
                    .ToList();
                // This query is not run here; each FirstOrDefault in the loop sends its own query.
                var privateConnections = dbContext.ConnectionPrivate.Where(c => c.UserId == userId);

                // Placeholder ids start at -1 and fall by one for each unsaved profile, for
                // example -1 and -2 for two, so every entry in the list has a distinct id.
                var id = -1;

                foreach (var profile in privateProfiles)
                {
                    // ConnectionId arrives as a string; int.Parse throws when it is not numeric.
                    var connectionId = int.Parse(profile.ConnectionId);

                    var privateConnection = privateConnections.FirstOrDefault(d => d.ConnectionProfileId == connectionId && d.UserId == userId);
                    var connectionView = new ConnectionPrivateViewModel { ConnectionName = profile.ConnectionName, ConnectionProfileId = connectionId, UserId = userId, Id = privateConnection?.Id ?? id };

                    if (privateConnection is not null)
                    {
                        var connectionProfile = new ConnectionProfileViewModel();
                        MapPrivateItems(connectionProfile, privateConnection);
                        // The password becomes stars of the same length, for example eight stars
                        // for an eight-character password, so only its length is exposed.
                        connectionView.Password = new string('*', connectionProfile.Password.Length);
                        // Shows first and last character with stars between, e.g. "admin" becomes
                        // "a***n". A name shorter than two characters is fully masked.
                        connectionView.UserName = connectionProfile.UserName.Length < 2
                            ? new string('*', connectionProfile.UserName.Length)
                            : $"{connectionProfile.UserName.ToArray()[0]}{new string('*', connectionProfile.UserName.Length - 2)}{connectionProfile.UserName.ToArray()[connectionProfile.UserName.Length - 1]}";
                    }
                    else
                    {
                        // Decremented after use, so the next unsaved profile gets the next lower
                        // placeholder.
                        id -= 1;
                    }
                    connections.Add(connectionView);
                }
                return connections;
            }
            // Awaiting Task.FromResult simply yields the empty list.
            return await Task.FromResult(new List<ConnectionPrivateViewModel>());
        }

        /// <summary>
        /// Creates or replaces one user's encrypted credentials for a profile, keyed by profile id
        /// and user id. The data is encrypted before the existence check, so both branches store
        /// the same ciphertext.
        /// </summary>
        public void UpdateConnectionPrivate(string userId, int connectionProfileId, string userName, string password)
        {
            try
            {

                var connectionPrivate = dbContext.ConnectionPrivate.FirstOrDefault(c => c.ConnectionProfileId == connectionProfileId && c.UserId == userId);
                var dataString = string.Join("!|!", userName, password);
                // Same bar-joined context that MapPrivateItems decrypts with.
                var context = $"{connectionProfileId}|{userId}";
                var protectedData = atRestEncryptionService.Encrypt(
                    dataString,
                    registrationKey,
                    EncryptionPurpose.ConnectionPrivate,
                    context);

                // An existing row only has its Data swapped, so its Id, and the Id the
                // private-connections list shows, stays the same.
                if (connectionPrivate is not null)
                {
                    connectionPrivate.Data = protectedData;
                }
                else
                {
                    var newPrivateConnection = new ConnectionPrivate()
                    {
                        ConnectionProfileId = connectionProfileId,
                        UserId = userId,
                        Data = protectedData
                    };
                    dbContext.ConnectionPrivate.Add(newPrivateConnection);
                }
                dbContext.SaveChanges();
            }
            catch (Exception exception)
            {
                logger.LogApplication(exception, "Error : ConnectionProfileService | " + exception.Message, new LogAction() { ApplicationType = "Executions", ErrorType = "Error" });
                throw;
            }

        }

        /// <summary>
        /// Removes a private credential row by its own Id. Negative placeholder ids from the list
        /// match no row and do nothing.
        /// </summary>
        public void DeleteConnectionPrivate(int id)
        {

            try
            {
                var connectionPrivate = dbContext.ConnectionPrivate.FirstOrDefault(c => c.Id == id);
                if (connectionPrivate is not null)
                {
                    dbContext.ConnectionPrivate.Remove(connectionPrivate);
                    dbContext.SaveChanges();
                }
            }
            catch (Exception exception)
            {
                logger.LogApplication(exception, "Error : ConnectionProfileService | " + exception.Message, new LogAction() { ApplicationType = "Executions", ErrorType = "Error" });
                throw;
            }
        }
    }
}
