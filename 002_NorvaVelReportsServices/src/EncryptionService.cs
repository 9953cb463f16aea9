/*
 * Encrypts and decrypts strings with a password, and splits a combined value around a fixed
 * marker. The password is wrapped in fixed text and hashed with MD5, the 16-byte digest fills the
 * 32-byte AES key buffer, and the same password always gives the same key. Encrypt returns Base64
 * text and Decrypt expects Base64 text. No public method throws: each failure returns a fixed
 * string instead.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Database;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;


namespace NorvaVel.Reports.Services
{
    public class EncryptionService : IEncryptionService
    {
        private readonly WebReportsDatabaseContext dbContext;
        private readonly ILogger<EncryptionService> logger;
        private readonly IHttpContextAccessor httpContext;
        string currentUserId;
        public EncryptionService(WebReportsDatabaseContext dbContext, ILogger<EncryptionService> logger, IHttpContextAccessor httpContext)
        {
            this.dbContext = dbContext;
            this.logger = logger;
            this.httpContext = httpContext;
            this.currentUserId = httpContext?.HttpContext?.User?.FindFirstValue(ClaimTypes.NameIdentifier);

        }
        public string Encrypt(string input, string pass)
        {
            RijndaelManaged AES = new RijndaelManaged();
            MD5CryptoServiceProvider Hash_AES = new MD5CryptoServiceProvider();
            try
            {
                byte[] key_byte = new byte[32];
                // The same key derivation appears in Decrypt; the two must stay identical or
                // values written by one method can't be read by the other.
                byte[] hash = Hash_AES.ComputeHash(Encoding.UTF8.GetBytes("<KEY_PREFIX_PLACEHOLDER>" + pass + "<KEY_SUFFIX_PLACEHOLDER>"));
                Array.Copy(hash, 0, key_byte, 0, 16);
                Array.Copy(hash, 0, key_byte, 15, 16);
                AES.Key = key_byte;
                // ECB needs no IV, so the same input and password always give the same Base64
                // output. The default PKCS7 padding rounds the output up to a multiple of 16
                // bytes.
                AES.Mode = CipherMode.ECB;
                ICryptoTransform Crypto = AES.CreateEncryptor();
                byte[] PlainTextByte = Encoding.UTF8.GetBytes(input);
                byte[] CryptoTextByte = Crypto.TransformFinalBlock(PlainTextByte, 0, PlainTextByte.Length);
                var result = Convert.ToBase64String(CryptoTextByte);
                return result;
            }
            catch (Exception)
            {
                // Any failure, such as null input, returns an empty string instead of throwing.
                return "";

            }
        }
        public string Decrypt(string input, string pass)
        {
            RijndaelManaged AES = new RijndaelManaged();
            MD5CryptoServiceProvider Hash_AES = new MD5CryptoServiceProvider();
            try
            {
                byte[] key_byte = new byte[32];
                byte[] hash = Hash_AES.ComputeHash(Encoding.UTF8.GetBytes("<KEY_PREFIX_PLACEHOLDER>" + pass + "<KEY_SUFFIX_PLACEHOLDER>"));
                Array.Copy(hash, 0, key_byte, 0, 16);
                Array.Copy(hash, 0, key_byte, 15, 16);
                AES.Key = key_byte;
                AES.Mode = CipherMode.ECB;
                ICryptoTransform Crypto = AES.CreateDecryptor();
                // Non-Base64 input throws FormatException here. With a wrong password the padding
                // check usually fails, and both cases end in the catch.
                byte[] PlainTextByte = Convert.FromBase64String(input);
                byte[] CryptoTextByte = Crypto.TransformFinalBlock(PlainTextByte, 0, PlainTextByte.Length);
                var result = Encoding.UTF8.GetString(CryptoTextByte);
                return result;
            }
            catch (Exception)
            {
                // Callers must compare the result with this literal to detect a failure, because
                // no exception reaches them.
                return "Incorrect Key";
            }
        }

        public string CompanySplit(string value)
        {
            try
            {
                // Returns the text after the first marker. Without a marker the array has one
                // element, index 1 throws, and the method returns "Unauthorized"; any text after a
                // second marker is dropped.
                var sections = value.Split("N0rthw!ndSplITSTRING");
                var returnValue = sections[1];
                return returnValue;
            }
            catch (System.Exception)
            {
                return "Unauthorized";
            }
        }
        public string PwSplit(string value)
        {

            try
            {
                // Returns the text before the first marker, or the whole value when there is no
                // marker; only a null value reaches the catch.
                var sections = value.Split("N0rthw!ndSplITSTRING");
                var returnValue = sections[0];
                return returnValue;
            }
            catch (System.Exception)
            {
                return "Unauthorized";
            }
        }



    }
}
