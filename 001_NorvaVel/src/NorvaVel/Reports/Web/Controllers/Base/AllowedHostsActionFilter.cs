/*
 * Blocks requests to paths under /extapi unless the caller's address is on the allowed-host list
 * of the API key tied to the user. The filter looks up the key in a fresh service scope, first by
 * the API_KEY claim and then by the Publisher claim. It splits the key's semicolon-separated
 * AllowedHosts, turns each entry into addresses and compares them with the connection's remote
 * address. A denied request gets a 403 result and a warning log, while an allowed one is logged
 * and continues to the base handler. Requests outside /extapi, and those whose claims match no
 * key, skip the check.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using NorvaVel.Reports.Core.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace NorvaVel.Reports.Web.Controllers.Base
{
    public class AllowedHostsActionFilter : ActionFilterAttribute
    {
        private readonly ILogger<AllowedHostsActionFilter> logger;

        public AllowedHostsActionFilter(ILogger<AllowedHostsActionFilter> logger)
        {
            this.logger = logger;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {

            if (context.HttpContext.Request.Path.StartsWithSegments("/extapi"))
            {
                // The constructor takes only a logger, so the keys service is resolved here for
                // each request and disposed with this scope.
                using (var scope = context.HttpContext.RequestServices.CreateScope())
                {
                    var apiKeysService = scope.ServiceProvider.GetService<IAPIKeysService>();

                    NorvaVel.Reports.Core.Models.APIKeysViewModel? apiKey = null;

                    var apiKeyClaim = context.HttpContext.User?.FindFirstValue("API_KEY");
                    apiKey = apiKeysService.GetAPIKey(apiKeyClaim);

                    // The Publisher claim is used as the key name only when the API_KEY claim is
                    // absent or names no key.
                    if (apiKey == null)
                    {
                        var publisherClaim = context.HttpContext.User?.FindFirstValue("Publisher");
                        apiKey = apiKeysService.GetAPIKey(publisherClaim);
                    }

                    if (apiKey != null)
                    {
                        IPAddress? remoteAddress = context.HttpContext.Connection.RemoteIpAddress;

                        string[] ipAddressStrings = apiKey.AllowedHosts.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                        if (ipAddressStrings.Length == 0)
                        {
                            context.Result = new StatusCodeResult(403);
                            logger.LogApplication($"AllowedHostsActionFilter | IP Blocked: {remoteAddress}", "Background", "Warning");
                            return;
                        }

                        bool isBlocked = true;

                        List<IPAddress> allowedIPAddresses = new List<IPAddress>();
                        foreach (string ipAddressString in ipAddressStrings)
                        {
                            try
                            {
                                // A "*" entry opens the key to any address and ends the loop, so
                                // entries after it are never parsed or resolved.
                                if (ipAddressString == "*")
                                {
                                    isBlocked = false;
                                    break;
                                }

                                bool isParsed = false;
                                try
                                {
                                    IPAddress addressParse = IPAddress.Parse(ipAddressString);
                                    isParsed = true;
                                }
                                catch (Exception)
                                {
                                }
                                // Entries that are not IP literals are treated as host names and
                                // resolved through DNS on every request, and each returned address
                                // is allowed. A failed lookup falls to the outer catch and that
                                // entry is skipped.
                                if (!isParsed)
                                {
                                    var addr = Dns.GetHostEntry(ipAddressString);
                                    foreach (IPAddress hostIP in addr.AddressList)
                                        allowedIPAddresses.Add(hostIP);
                                }
                                else
                                    allowedIPAddresses.Add(IPAddress.Parse(ipAddressString));
                            }
                            catch
                            {
                                // Ignore Parse Exceptions
                            }

                        }

                        if (remoteAddress != null && remoteAddress.IsIPv4MappedToIPv6)
                        {
                            remoteAddress = remoteAddress.MapToIPv4();
                        }
                        foreach (var allowedAddress in allowedIPAddresses)
                        {
                            // A null remote address matches no entry, so it stays blocked unless a
                            // wildcard was found.
                            if (allowedAddress.Equals(remoteAddress))
                            {
                                isBlocked = false;
                                break;
                            }
                        }

                        if (isBlocked)
                        {
                            context.Result = new StatusCodeResult(403);
                            logger.LogApplication($"AllowedHostsActionFilter | IP Blocked: {remoteAddress}", "Background", "Warning");
                            return;
                        }

                        logger.LogApplication($"AllowedHostsActionFilter | IP allowed through API: {remoteAddress}");

                    }

                }
            }
            base.OnActionExecuting(context);
        }
    }
}
