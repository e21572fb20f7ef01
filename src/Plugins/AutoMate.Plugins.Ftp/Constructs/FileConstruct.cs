using System;

namespace AutoMate.Plugins.Ftp.Constructs
{
    /// <summary>
    ///     A remote or local file in a transfer, with its result.
    /// </summary>
    public class FileConstruct
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public string OutputFileName { get; set; }
        public long Size { get; set; }

        /// <summary>The modified time by the server's clock (see GetFtpServerDateTime).</summary>
        public DateTime ModifiedDate { get; set; }

        public bool IsDirectory { get; set; }
        public string Attribute { get; set; }
        public bool Result { get; set; }
        public string Error { get; set; }

        /// <summary>
        ///     A UTC time by the server's clock: for SFTP, local time; for FTP, the time in the server's time zone
        ///     (a TimeZoneInfo id; empty means UTC).
        /// </summary>
        public static DateTime GetFtpServerDateTime(DateTime utc, bool isSftp, string timeZone)
        {
            utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            if (isSftp) return utc.ToLocalTime();
            if (string.IsNullOrEmpty(timeZone)) return DateTime.SpecifyKind(utc, DateTimeKind.Unspecified);
            return TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.FindSystemTimeZoneById(timeZone));
        }

        /// <summary>
        ///     A time by an FTP server's clock in the given time zone (empty means UTC), as local time.
        /// </summary>
        public static DateTime ConvertFtpServerDateTimeToLocal(DateTime serverTime, string timeZone)
        {
            var zone = string.IsNullOrEmpty(timeZone) ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(timeZone);
            return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(serverTime, DateTimeKind.Unspecified), zone, TimeZoneInfo.Local);
        }
    }
}
