/*
 * Holds the server version reported at connect; it is null by default, and the string constructor
 * parses it with Version, which throws on malformed text.
 */
using System;
namespace Ixvevo.Bridge.Client
{
    public class ServerInfo
    {
        public Version ServerVersion { get; set; }
        public ServerInfo()
        {
            ServerVersion = null;
        }
        public ServerInfo(string version)
        {
            ServerVersion = new Version(version);
        }
    }
}
