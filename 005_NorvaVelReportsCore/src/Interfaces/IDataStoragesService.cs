/*
 * Declares storage for report results and their parameters. Most reads keyed by a storage id have
 * a counterpart keyed by a string key for copies held in memory. SaveToMemory returns such a key,
 * where Save and SaveForDownload return a nullable numeric id. Listing overloads take an optional
 * date range, and the async form also takes a user id. Cleanup is split between expired stored
 * entries and in-memory entries idle for a given number of days.
 */
using NorvaVel.Reports.Core.Models;
using System.Data;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IDataStoragesService
    {
        IEnumerable<Parameter> GetParametersValues(string storageId, string roleId);
        IEnumerable<Parameter> GetParametersValuesFromMemory(string key);
        Task<IEnumerable<DataStorageViewModel>> GetDataStoragesAsync(string userId);
        Task<IEnumerable<DataStorageViewModel>> GetDataStoragesAsync(string userId, DateTime startDate, DateTime endDate);
        IEnumerable<DataStorageViewModel> GetDataStorages();
        IEnumerable<DataStorageViewModel> GetDataStorages(DateTime startDate, DateTime endDate);
        /// <summary>
        /// userId and roleId default to null, so callers may omit them; the nullable long result
        /// must be checked before use.
        /// </summary>
        long? Save(string reportName, string assignmentId, IEnumerable<Parameter> paramters, string userId = null, string roleId = null);
        void Update(string storageId, string reportName, string assignmentId, IEnumerable<Parameter> paramters, string userId = null, string roleId = null);
        long? SaveForDownload(string reportName, string assignmentId, IEnumerable<Parameter> paramters, string fileType, string userId = null, string roleId = null);
        string SaveToMemory(string reportName, string assignmentId, IEnumerable<Parameter> paramters, string userId);
        DataStorageViewModel GetDataStorageDetails(string storageId, string roleId);
        /// <summary>
        /// Looks up by short URL instead of by storage id, so no role id is passed.
        /// </summary>
        DataStorageViewModel GetDataStorageDetails(string shortUrl);
        DataStorageViewModel GetDataStorageDetailsFromMemory(string key);
        DownloadFile GetFileForDownload(string storageId);
        void DeleteStorage(string id, string userId);
        DataSet GetStorageDataTable(string storageId);
        DataSet GetStorageDataTableFromMemory(string key);
        Result ValidateUserAccess(string storageId, string roleId, string userId);
        bool CheckReportsAssignments(int[] reportsAssigmentsIds);
        void DeleteExpired();
        void DeleteInMemoryReportsAfterInactivity(int days);
        void UpdateForDownload(string id, IEnumerable<Parameter> paramtersValues, string userId);
    }
}
