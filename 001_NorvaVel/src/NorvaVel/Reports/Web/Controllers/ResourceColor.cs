/*
 * Pairs an integer id with a color string for a resource.
 */
namespace NorvaVel.Reports.Web.Controllers
{
	public class ResourceColor
	{
        public int Id { get; set; }
        public string Color { get; set; }
    }
}
