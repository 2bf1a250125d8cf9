using System;
using System.IO;

namespace QuaroVex.Core
{
    /// <summary>
    /// Folders and addresses shared by the Patcher and the UI.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Where downloads, the log folder, the database and the old settings file live. Created
        /// when missing.
        /// </summary>
        public static string ProgramData { get; } = Directory.CreateDirectory(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaroVex")).FullName;

        public static string LogFolder { get; } = Path.Combine(ProgramData, "Logs");

        public static string LogLocation { get; } = Path.Combine(LogFolder, "QuaroVex.log");

        public static string DbLocation { get; } = Path.Combine(ProgramData, "QuaroVex.db");

        /// <summary>
        /// The vendor's web service that QuaroVexApi and LoginService call.
        /// </summary>
        public static string ApiAddress => ServerAddress("https://www.appvendor.example/api/");

        /// <summary>
        /// When the QUAROVEX_SERVER setting is set (e.g. http://127.0.0.1:5080), a fixed server
        /// address keeps its path but takes the setting's scheme, host and port; unset, the
        /// address stands.
        /// </summary>
        public static string ServerAddress(string address)
        {
            var server = Environment.GetEnvironmentVariable("QUAROVEX_SERVER");
            if (string.IsNullOrWhiteSpace(server)) return address;
            return new Uri(new Uri(server), new Uri(address).PathAndQuery).ToString();
        }
    }
}
