using System;

namespace TelroRel
{
    public static class Config
    {
        /// <summary>
        /// The web service; the environment variable TELROREL_URL, when set, points it elsewhere.
        /// </summary>
        public static string Url = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TELROREL_URL"))
            ? "https://app.telrorel.example/" : Environment.GetEnvironmentVariable("TELROREL_URL");

        /// <summary>
        /// "" means the platform font.
        /// </summary>
        public static string Font = "";
    }
}
