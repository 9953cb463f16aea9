/*
 * Settings for CAIA sign-in: an Encrypted flag, authorization, token and user-information
 * endpoints, callback, client ID and secret, and an Admin string.
 */
namespace NorvaVel.Reports.Core.Models.Options
{
    public class CAIAOptions
    {
        public const string SECTION_NAME = "CAIA";
        public bool Encrypted { get; set; }
        public string AuthorizationEndpoint { get; set; }
        public string TokenEndpoint { get; set; }
        public string UserInformationEndpoint { get; set; }
        public string Callback { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Admin { get; set; }
    }
}
