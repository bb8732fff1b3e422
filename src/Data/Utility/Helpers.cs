/*
 * Gathers small static helpers: shifting a UTC time into a named zone, pairing an enum's number
 * with its name, drawing random digit strings, symmetric string encryption, carrying email
 * template inputs, and turning a range keyword into UTC bounds. Only the encryption methods share
 * state, and Key must be set before either is called.
 */
using System.Security.Cryptography;
using System.Text;
using Data.Utility.Constants;

namespace Data.Utility
{
    public static class TimeZoneConverter
    {
        // An unknown or empty zone falls back to UTC.
        public static DateTime ConvertToTimezone(DateTime utc, string timezone)
        {
            var zone = TimeZoneInfo.Utc;
            try { if (!string.IsNullOrEmpty(timezone)) zone = TimeZoneInfo.FindSystemTimeZoneById(timezone); } catch (TimeZoneNotFoundException) { }
            // SpecifyKind relabels without shifting, so a Local or Unspecified input's clock value
            // is read as UTC unchanged.
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone);
        }
    }
}

namespace Data.Utility.EnumModels
{
    public class EnumStatusModel
    {
        public EnumStatusModel(Enum value)
        {
            // An enum value outside the int range throws OverflowException here.
            Id = Convert.ToInt32(value);
            Name = value.ToString();
        }
        public int Id { get; set; }
        public string Name { get; set; }
    }
}

namespace Data.Utility.Helpers
{
    public static class GeneralHelper
    {
        /// <summary>
        /// Each digit is drawn on its own from a cryptographic generator, so leading zeros stay:
        /// length 3 may give "042", and 0 gives an empty string.
        /// </summary>
        public static string GenerateRandomNumericNumbers(int length) =>
            string.Concat(Enumerable.Range(0, length).Select(_ => RandomNumberGenerator.GetInt32(10)));

        // The two-letter code of the language name, as the EmailTemplates/lang files are named.
        public static string GetLanguageCode(PreferredLanguage language) => language.ToString()[..2].ToLower();
    }

    /// <summary>
    /// AES-CBC with a random IV in front of the cipher text; the key is the SHA-256 of the
    /// EncryptionKey setting, given at start.
    /// </summary>
    public static class EncryptionHelper
    {
        public static string Key { private get; set; }

        public static string Encrypt(string plainText)
        {
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(Key));
            // Each Aes instance gets a fresh random IV, so the same text encrypts differently on
            // every call.
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }

        public static string Decrypt(string cipherText)
        {
            var bytes = Convert.FromBase64String(cipherText);
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(Key));
            // The first 16 bytes, one AES block, are the IV that Encrypt wrote; a wrong key or
            // corrupted input makes decryption throw.
            return Encoding.UTF8.GetString(aes.DecryptCbc(bytes[16..], bytes[..16]));
        }
    }

    public class EmailTemplateData
    {
        public EmailTemplateData(string subject, string toEmail, string templateFolder, string templateFileName, Dictionary<string, string> model)
        {
            Subject = subject;
            ToEmail = toEmail;
            TemplateFolder = templateFolder;
            TemplateFileName = templateFileName;
            Model = model;
        }
        public string Subject { get; }
        public string ToEmail { get; }
        public string TemplateFolder { get; }
        public string TemplateFileName { get; }
        public Dictionary<string, string> Model { get; }
    }
}

namespace TallaNo.Config
{
    public static class GetDateRange
    {
        // "custom" passes from/to through; "" and unknown types mean no range.
        public static (DateTime? From, DateTime? To) GetRange(string type, DateTime? from, DateTime? to)
        {
            var now = DateTime.UtcNow;
            // A null type counts as empty. Ranges run from UTC midnight back one period to now: at
            // 15:00, "week" spans from 00:00 seven days earlier to 15:00 today.
            return (type ?? "").ToLower() switch
            {
                "custom" => (Utc(from), Utc(to)),
                "today" => (now.Date, now),
                "week" => (now.Date.AddDays(-7), now),
                "month" => (now.Date.AddMonths(-1), now),
                "year" => (now.Date.AddYears(-1), now),
                _ => (null, null)
            };
        }

        // The database keeps UTC; a date given without a zone is taken as UTC.
        private static DateTime? Utc(DateTime? value) => value == null ? null
            : value.Value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc) : value.Value.ToUniversalTime();
    }
}
