/*
 * Declares short string generators, one of which takes the desired length.
 */
namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IShortUrlService
    {
        string GenerateShortString();
        string GetUniqueShortUrl();
        string GenerateRandomKeyString(int length);
    }
}
