using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;

namespace NorvaVel.Reports.Web.Utilities
{
    /// <summary>
    /// Checks a branding image upload and keeps its file inside the branding folder; failures throw
    /// InvalidDataException, whose message the Branding page shows.
    /// </summary>
    public static class BrandingImageUploadValidator
    {
        private static readonly string[] AllowedExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".ico" };

        /// <summary>
        /// The uploaded name without its path, with every character other than letters, digits,
        /// '.', '-' and '_' replaced by '_'.
        /// </summary>
        public static string ValidateAndGetSafeFileName(IFormFile file)
        {
            if (file == null || file.Length == 0)
                throw new InvalidDataException("The uploaded image is empty.");

            var fileName = Regex.Replace(Path.GetFileName(file.FileName ?? string.Empty), @"[^A-Za-z0-9._-]", "_");
            if (!AllowedExtensions.Contains(Path.GetExtension(fileName).ToLowerInvariant()))
                throw new InvalidDataException($"'{fileName}' is not an allowed image type ({string.Join(", ", AllowedExtensions)}).");

            return fileName;
        }

        public static string GetContainedDestinationPath(string directory, string fileName)
        {
            var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var path = Path.GetFullPath(Path.Combine(root, fileName));
            if (!path.StartsWith(root, StringComparison.Ordinal))
                throw new InvalidDataException("The image name is not allowed.");

            return path;
        }
    }
}
