/*
 * Generic over a class log type: it reads by application type or by user id between two dates, and
 * cleans up by a day count.
 */
using NorvaVel.Reports.Core.Models.Views;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface ILogService<T> where T : class
    {
        Task<IEnumerable<T>> GetLogsDetailsAsync(string applicationType, DateTime start, DateTime end);
        Task<IEnumerable<T>> GetUserLogsDetailsAsync(string userId, DateTime start, DateTime end);
        void CleanUpLogs(int days);
    }
}
