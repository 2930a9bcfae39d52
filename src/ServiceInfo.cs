using System.IO;
using System.Reflection;

namespace OmniaWCMService
{
    /// <summary>
    /// Identity of the WCM service: its name, the default web port and the release written to the
    /// registry at every start.
    /// </summary>
    public static class ServiceInfo
    {
        /// <summary>
        /// The service's name, which is also its registry section.
        /// </summary>
        public static string ServiceName => WindowsRegistrySections.WcmService;

        /// <summary>
        /// Default of WEB_PORT, the port of the status page.
        /// </summary>
        public const int SetupWebPort = 8080;

        /// <summary>
        /// The assembly's version, e.g. "1.0.0.0".
        /// </summary>
        public static string GetReleaseVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// The assembly's build date, e.g. "2026-12-13".
        /// </summary>
        public static string GetReleaseDate()
        {
            return File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd");
        }
    }
}
