/*
 * Holds the username, the self-signed flag and an ordered server list, lets callers look up
 * servers by position or name, and can refill itself from an XML file beside the program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace com.CydaLix.Taskbar.Tools
{
    /// <summary>
    /// The user and the image servers, in the order they are tried.
    /// </summary>
    public class Settings
    {
        public string Username { get; set; }
        public bool PermitSelfSigned { get; set; }
        public List<ServerSettings> Servers { get; set; } = new List<ServerSettings>();

        public int ServerCount
        {
            get { return Servers.Count; }
        }

        public ServerSettings this[int index]
        {
            get { return Servers[index]; }
        }

        public ServerSettings this[string name]
        {
            // Returns the first server whose Name matches exactly, or null when none does, so
            // later servers with a duplicate name are unreachable by name.
            get { return Servers.Find(server => server.Name == name); }
        }

        /// <summary>
        /// Reads Settings.xml from the program's folder into this instance.
        /// </summary>
        public void Load()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.xml");
            using (FileStream stream = File.OpenRead(path))
            {
                // A missing or malformed file throws before any property is assigned, which leaves
                // this instance unchanged.
                var loaded = (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
                Username = loaded.Username;
                PermitSelfSigned = loaded.PermitSelfSigned;
                Servers = loaded.Servers;
            }
        }
    }
}
