namespace NorvaVel.Reports.Core.Interfaces
{
    /// <summary>
    /// User and role administration as one service: everything called through it is declared on
    /// IUserManagement and IRoleManagement.
    /// </summary>
    public interface IManagementService : IUserManagement, IRoleManagement
    {
    }
}
