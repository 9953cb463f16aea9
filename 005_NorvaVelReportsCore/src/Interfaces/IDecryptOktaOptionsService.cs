/*
 * Declares one method that returns decrypted OktaOptions wrapped in IOptions.
 */
using NorvaVel.Reports.Core.Models.Options;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Core.Interfaces;

public interface IDecryptOktaOptionsService
{
    IOptions<OktaOptions> Decrypt();
}
