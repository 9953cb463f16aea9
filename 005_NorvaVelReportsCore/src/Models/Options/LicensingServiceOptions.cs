/*
 * Builds licensing and extension service URLs from a configurable base plus an operation name;
 * each base falls back to a built-in public address when its configured value is null, empty or
 * whitespace.
 */
using System;

namespace NorvaVel.Reports.Core.Models.Options
{
    public sealed class LicensingServiceOptions
    {
        public const string SECTION_NAME = "LicensingService";

        private const string PublicBaseUrl = "https://license.vendor.example/api/v1/Registration";
        private const string LocalBaseUrl = "https://localhost:7254/Registration";
        private const string PublicExtensionBaseUrl = "https://license.vendor.example/api/v1/Extensions";
        private const string LocalExtensionBaseUrl = "https://localhost:7254/Extensions";

        private const bool UseLocalLicensingService = false;
        private const string DefaultBaseUrl = PublicBaseUrl;

        public string BaseUrl { get; set; } = DefaultBaseUrl;
        public string ExtensionBaseUrl { get; set; } = PublicExtensionBaseUrl;

        /// <summary>
        /// Throws ArgumentException for a null, empty or whitespace operation before any URL is
        /// built.
        /// </summary>
        public string GetEndpoint(string operation)
        {
            if (string.IsNullOrWhiteSpace(operation))
            {
                throw new ArgumentException("A licensing service operation is required.", nameof(operation));
            }

            // A blank BaseUrl falls back to the public address; otherwise surrounding spaces are
            // trimmed.
            var baseUrl = string.IsNullOrWhiteSpace(BaseUrl) ? PublicBaseUrl : BaseUrl.Trim();
            // Trimming every trailing slash from the base and every leading slash from the
            // operation leaves exactly one slash at the join: a base ending in Registration/ and
            // the operation /Check give Registration/Check.
            return baseUrl.TrimEnd('/') + "/" + operation.TrimStart('/');
        }

        /// <summary>
        /// Mirrors GetEndpoint but reads ExtensionBaseUrl and falls back to its own public
        /// extension address.
        /// </summary>
        public string GetExtensionEndpoint(string operation)
        {
            if (string.IsNullOrWhiteSpace(operation))
            {
                throw new ArgumentException("An extension marketplace operation is required.", nameof(operation));
            }

            var baseUrl = string.IsNullOrWhiteSpace(ExtensionBaseUrl) ? PublicExtensionBaseUrl : ExtensionBaseUrl.Trim();
            return baseUrl.TrimEnd('/') + "/" + operation.TrimStart('/');
        }
    }
}
