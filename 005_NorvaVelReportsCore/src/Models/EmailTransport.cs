/*
 * Lists the two email transports; Smtp is 0 and so the default.
 */
namespace NorvaVel.Reports.Core.Models;

public enum EmailTransport
{
    Smtp,
    MicrosoftGraph
}
