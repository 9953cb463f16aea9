/*
 * Form-bound upload fields, one IFormFile per image slot; a slot whose file input was left empty
 * binds as null.
 */
using Microsoft.AspNetCore.Http;

namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// Branding images uploaded on the branding page.
/// </summary>
public class BrandingImagesViewModel
{
    public IFormFile Logo { get; set; }
    public IFormFile LoginImage { get; set; }
    public IFormFile NotificationIcon { get; set; }
    public IFormFile Favicon16 { get; set; }
    public IFormFile Favicon32 { get; set; }
    public IFormFile Favicon64 { get; set; }
    public IFormFile Favicon256 { get; set; }
}
