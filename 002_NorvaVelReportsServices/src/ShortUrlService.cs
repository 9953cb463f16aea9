/*
 * Produces random strings from fixed alphabets using the cryptographic random number generator,
 * and checks short URL keys against those already stored.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Database;

namespace NorvaVel.Reports.Services
{
    public class ShortUrlService : IShortUrlService
    {
        public const int OutputLength = 15;
        private const string Chars = "0123456789abcdefghijklmnopqrstuvwxyz";
        private readonly WebReportsDatabaseContext dbContext;
        public ShortUrlService(WebReportsDatabaseContext dbContext)
        {
            this.dbContext = dbContext;
        }
        public string GenerateShortString()
        {
            // Each of the 15 characters is drawn independently from the 36 digits and lowercase
            // letters, giving 36^15 possible keys.
            return new string(Enumerable.Repeat(Chars, OutputLength)
                .Select(s => s[RandomNumberGenerator.GetInt32(Chars.Length)]).ToArray());
        }

        public string GetUniqueShortUrl()
        {
            var newKey = string.Empty;
            // All stored short URLs are loaded into memory once, then keys are drawn until one is
            // not among them.
            var existing = dbContext.DataStorages.AsEnumerable().Where(s => !string.IsNullOrEmpty(s.ShortURL)).Select(s => s.ShortURL).ToList();
            do
            {
                newKey = GenerateShortString();
            }
            while (existing.Contains(newKey));
            return newKey;
        }
        public string GenerateRandomKeyString(int length)
        {
            // Adds uppercase letters and eight symbols, for 70 characters in all; a length of 0
            // gives an empty string.
            string validchars = Chars + "ABCDEFGHIJKLMNOPQRSTUVWXYZ@!$#%^+-";

            return new string(Enumerable.Repeat(validchars, length)
                .Select(s => s[RandomNumberGenerator.GetInt32(validchars.Length)]).ToArray());
        }
    }
}
