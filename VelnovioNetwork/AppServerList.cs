/*
 * Collects AppServer entries and encodes them as a count followed by each server's fields in a
 * fixed order. The list can then cross the network as bytes and be rebuilt with the byte[]
 * constructor.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace Velnovio.Network
{
    /// <summary>
    /// The application servers a login server offers; sent to clients as its own bytes.
    /// </summary>
    public class AppServerList
    {
        private List<AppServer> _appServers = new List<AppServer>();

        /// <summary>
        /// A read-only view over the live list, so servers added later also appear in a view that
        /// was handed out earlier.
        /// </summary>
        public ReadOnlyCollection<AppServer> AppServerCollection { get { return _appServers.AsReadOnly(); } }

        public AppServerList()
        {
        }

        /// <summary>
        /// Reads a list from the bytes that GetBytes wrote.
        /// </summary>
        public AppServerList(byte[] bytes)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(bytes)))
            {
                // The read order must match GetBytes exactly. C# evaluates the constructor
                // arguments left to right, giving host, TCP port, UDP port, name, description and
                // domain id.
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    _appServers.Add(new AppServer(reader.ReadString(), reader.ReadInt32(), reader.ReadInt32(),
                        reader.ReadString(), reader.ReadString(), reader.ReadInt16()));
                }
            }
        }

        public void AddAppServer(AppServer appServer)
        {
            _appServers.Add(appServer);
        }

        public byte[] GetBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(_appServers.Count);
                foreach (AppServer appServer in _appServers)
                {
                    // Null strings go out as empty strings because BinaryWriter.Write(string)
                    // rejects null. A read-back server therefore has "" where the original had
                    // null.
                    writer.Write(appServer.Host ?? string.Empty);
                    writer.Write(appServer.TcpPort);
                    writer.Write(appServer.UdpPort);
                    writer.Write(appServer.Name ?? string.Empty);
                    writer.Write(appServer.Description ?? string.Empty);
                    writer.Write(appServer.ApplicationDomainId);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
