/*
 * Options bound from the configuration section named by SECTION_NAME, giving colors, header text
 * and image settings for the web UI.
 */
namespace NorvaVel.Reports.Web.Models
{
    public class BrandingOptions
    {
        public const string SECTION_NAME = "Branding";

        public string PrimaryColor { get; set; }

        public string PrimaryFocusColor { get; set; }

        public string SecondaryColor { get; set; }

        public string Logo { get; set; }

        public string HeaderText { get; set; }

        public string LoginImage { get; set; }

        public string Favicon16 { get; set; }

        public string Favicon32 { get; set; }

        public string Favicon64 { get; set; }

        public string Favicon256 { get; set; }

        public string NotificationIcon { get; set; }
    }
}
