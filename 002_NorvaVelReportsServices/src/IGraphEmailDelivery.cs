/*
 * Declares an asynchronous operation that sends a MailMessage using an email profile and returns a
 * delivery result, with an optional cancellation token.
 */
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using NorvaVel.Reports.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
namespace NorvaVel.Reports.Services
{
public interface IGraphEmailDelivery {Task<GraphEmailDeliveryResult> SendAsync(EmailProfileViewModel profile,MailMessage message,CancellationToken cancellationToken=default);}
}
