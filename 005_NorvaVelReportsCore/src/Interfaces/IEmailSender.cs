/*
 * Both methods return a boolean outcome, and TestSend also takes the EmailProfileViewModel to send
 * with.
 */
using NorvaVel.Reports.Core.Models;

namespace NorvaVel.Reports.Core.Interfaces;

public interface IEmailSender
{
    bool Send(string to, string subject, string content);
    bool TestSend(string to, string subject, string content, EmailProfileViewModel emailProfile);
}
