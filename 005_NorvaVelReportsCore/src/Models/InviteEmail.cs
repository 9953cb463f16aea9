namespace NorvaVel.Reports.Core.Models;

/// <summary>
/// One address to invite.
/// </summary>
public class InviteEmail
{
    public string Value { get; set; }
}
