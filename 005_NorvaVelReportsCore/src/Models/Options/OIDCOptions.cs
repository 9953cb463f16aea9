namespace NorvaVel.Reports.Core.Models.Options
{
    /// <summary>
    /// Bound from the OIDC section. Adds logout, user-creation and role-mapping settings on top of
    /// the CAIA-style fields.
    /// </summary>
    public class OIDCOptions
    {
        public const string SECTION_NAME = "OIDC";
        public bool Encrypted { get; set; }
        public string AuthorizationEndpoint { get; set; }
        public string TokenEndpoint { get; set; }
        public string UserInformationEndpoint { get; set; }
        public string LogoutEndpoint { get; set; }
        public string Callback { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public bool BlockUserCreation { get; set; }
        public string Admin { get; set; }
        /// <summary>
        /// A plain flag. The two nullable role fields below stay null unless configured.
        /// </summary>
        public bool RoleMapping { get; set; }
        public string? RoleClaimPath { get; set; } // Mapping from {component}.{component}. Used for deep json object access
        public string? RoleTokenLocation { get; set; } // Should be either "IDToken" or "AccessToken". Code will look in appropriate spot for role claims
    }
}
