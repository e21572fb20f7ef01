/*
 * Holds the proxy a connection uses; Type starts at None, while SessionBinder's ProxyType starts
 * at DefaultSettings.
 */
using AutoMate.Plugins.Ftp.Actions;

namespace AutoMate.Plugins.Ftp.Constructs
{
    /// <summary>
    ///     The proxy a connection goes through.
    /// </summary>
    public class ProxyConstruct
    {
        public ProxyType Type { get; set; } = ProxyType.None;
        public string Server { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
