/*
 * Result and exception types for sending email: a result that carries only the request id passed
 * at construction, and an exception that carries only a message.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace NorvaVel.Reports.Services
{
    public sealed class GraphEmailDeliveryResult
    {
        public GraphEmailDeliveryResult(string requestId)
        {
            RequestId = requestId;
        }

        public string RequestId { get; }
    }

    public sealed class EmailDeliveryException : Exception
    {
        public EmailDeliveryException(string message) : base(message)
        {
        }
    }
}
