/*
 * Holds constant log texts for progress and success entries. A text ending in a colon takes a name
 * after it, and the rest are whole messages. Being const, each value is copied into the code that
 * reads it.
 */
namespace NorvaVel.Reports.Core.LocalModels;

/// <summary>
/// Log texts of the API-key management API (APIWebReportController).
/// </summary>
public static class SystemMessages
{
    public const string RETRIVINGLOGS = "Retrieving logs";
    public const string QUEUEREPORT = "Queued report";
    public const string RETRIVINGCOMPLETEDREPORTS = "Retrieving completed reports";
    public const string PUBLISHINGREPORT = "Publishing Report";
    public const string ADDINGREPORTASSIGNMENT = "Added New Report Assignment";
    /// <summary>
    /// Ends in a colon with no space, unlike SettingUDF, so a caller adds the space before the
    /// field name.
    /// </summary>
    public const string AddingUDF = "Added defined field:";
    public const string DELETINGUDF = "Deleting defined field:";
    public const string UpedatedDefinedField = "Updated defined field:";
    public const string SettingUDF = "Setting user defined field: ";
    public const string FinishedUpdatingUserDefineFields = "Finished updating user(s) defined field(s)";
    public const string REMOVINGUDF = "Removing user defined field: ";
    public const string RetrievingDefinedFields = "Retrieving Defined Fields";
    public const string RETRIEVEDATASOURCE = "Retrieving connections";
    public const string RETRIEVEROLES = "Retrieving roles";
    public const string RETRIEVINGUSERS = "Retrieving users";
    /// <summary>
    /// Trailing colon and space take the role name: NewRole + "Admin" gives "Added New Role:
    /// Admin".
    /// </summary>
    public const string NewRole = "Added New Role: ";
    public const string DeletedRole = "Deleted Role: ";
    public const string AddingRolesToUser = "Adding Roles to User";
    public const string RemovingRolesToUsers = "Removing Roles from User";
    /// <summary>
    /// Takes the invited user's name after the colon and space, as DeletingUser does.
    /// </summary>
    public const string INVITEDUSER = "Invited user: ";
    public const string DeletingUser = "Deleting user: ";
    public const string ReturningReportAssignments = "Returning Report assignments";
    public const string DeletedReportAssignments = "Deleted Report assignments";
    public const string UPDATEDREPORT = "Updated report";
    public const string DELETINGREPORT = "Deleted report";
}
