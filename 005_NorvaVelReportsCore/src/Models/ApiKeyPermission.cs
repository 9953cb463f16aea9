namespace NorvaVel.Reports.Core.Models
{
    /// <summary>
    /// A bit flag per permission so that permissions can be combined. All is the union of every
    /// flag, 255 in total; a new flag must also be added to All.
    /// </summary>
    [Flags]
    public enum ApiKeyPermission
    {
        None = 0,
        // The mask a new key starts with in the settings form: no permission until one is granted.
        Public = None,
        ReportsQueue = 1 << 0,
        ReportsPublish = 1 << 1,
        ReportsManage = 1 << 2,
        DefinedFieldsManage = 1 << 3,
        UsersRolesManage = 1 << 4,
        LogsRead = 1 << 5,
        CompletedReportsRead = 1 << 6,
        ConnectionsRead = 1 << 7,
        All = ReportsQueue | ReportsPublish | ReportsManage | DefinedFieldsManage |
              UsersRolesManage | LogsRead | CompletedReportsRead | ConnectionsRead
    }
}
