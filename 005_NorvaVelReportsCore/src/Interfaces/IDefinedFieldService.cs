/*
 * Declares defined fields and the per-user values attached to them. Field add, update and delete
 * work with integer ids and query ids, while user-side calls attach a string value for one field
 * to one user or remove values by user id.
 */
using NorvaVel.Reports.Core.Models.DefineFields;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IDefinedFieldService
    {
        IEnumerable<DefinedField> GetAll();
        IEnumerable<DefinedField> GetAll(string userId);
        IEnumerable<UserDefinedField> GetUserDefinedField(string userId);
        IEnumerable<DefinedField> GetAllFor(string userId);
        void AddDefineField(string name, string queryId, string description);
        void UpdateDefineField(int id, string name, string queryId, string description);
        void Delete(int id);
        void DeleteUserDefinedFieldsFrom(string userId);
        void AddUserDefinedFieldsToUser(string userId, int defineFieldId, string value);
    }
}
