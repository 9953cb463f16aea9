/*
 * Holds constant log and reply texts: one top-level text plus the error texts nested under Error,
 * read as Messages.Error.Name. Being const, each value is copied into the code that reads it, so
 * callers in other assemblies see a changed text only after they are rebuilt.
 */
namespace NorvaVel.Reports.Core.LocalModels;

/// <summary>
/// Log and reply texts of the API-key management API (APIWebReportController); the Append texts
/// are followed by a name or an error message.
/// </summary>
public static class Messages
{
    /// <summary>
    /// A whole sentence ending in a period, so it is written as a complete message and not used as
    /// a prefix.
    /// </summary>
    public const string SQLInjectionDetected = "SQL Injection detected.";

    public static class Error
    {
        /// <summary>
        /// Whole messages like this one, with no colon at the end, take nothing after them.
        /// </summary>
        public const string InvalidUser = "Invalid User Provided";
        public const string PermissionDeniedReportNotAvailable = "Permission denied: the report is not assigned to the user";
        /// <summary>
        /// Same words as CannotFindDefinedField but with no trailing space, so a caller that joins
        /// a name to it must supply its own separator.
        /// </summary>
        public const string CannotFindUDF = "Could not find defined field:";
        public const string CannotFindDefinedField = "Could not find defined field: ";
        public const string ErrorUpdatingUserDefinedFieldDetails = "Error updating user defined field(s):";
        public const string ErrorRemovingUserDefinedFields = "Error removing user defined field(s): ";
        public const string UserEmailExisting = "User email is already assigned to existing profile.";
        /// <summary>
        /// Each Append text ends in a colon and a space, so joining needs no separator: "Error: " +
        /// "timeout" gives "Error: timeout".
        /// </summary>
        public const string AppendErrorMessage = "Error: ";
        public const string AppendErrorDeletingUDF = "Error deleting defined field: ";
        public const string AppendErrorUpdatingDefinedField = "Error updating defined field: ";
        public const string AppendErrorAddingRole = "Error Adding Role: ";
        public const string AppendErrorDeleteRole = "Error Deleting Role: ";
        public const string AppendNoRoles = "No Roles Provided: ";
        /// <summary>
        /// For example, AppendUserNotFound + "abc" gives "User Not Found: abc".
        /// </summary>
        public const string AppendUserNotFound = "User Not Found: ";
        public const string AppendErrorCreatingUser = "Error creating user: ";
        public const string AppendErrorDeletingUser = "Error deleting user: ";
        public const string AppendErrorReturningReportAssignment = "Error returning report assignments: ";
        public const string AppendErrorDeletingReportAssignments = "Error deleting report assignments: ";
        public const string AppendErrorAddingReportAssignment = "Error adding report assignment: ";
        public const string AppendErrorUpdatingReportAssignments = "Error updating report assignments: ";
        public const string AppendErrorDeletingReports = "Error deleting reports: ";
    }
}
