using System.Net;

namespace com.CydaLix.Taskbar.Tools
{
    /// <summary>
    /// One image server: its endpoints, HTTPS and proxy settings.
    /// </summary>
    public class ServerSettings
    {
        public string Name { get; set; }
        public string ImageUrl { get; set; }
        public string IndexUrl { get; set; }
        public string StringRequestUrl { get; set; }
        public bool SslEnabled { get; set; }
        public SecurityProtocolType TlsType { get; set; }
        public bool UseAutomaticProxy { get; set; }
        public bool NoProxy { get; set; }

        /// <summary>
        /// The proxy's address, used when neither UseAutomaticProxy nor NoProxy is set.
        /// </summary>
        public string Proxy { get; set; }
    }
}
