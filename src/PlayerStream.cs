/*
 * Holds a player together with a stream as one settable pair.
 */
using System.Data.Services.Client;
using System.IO;
using BusinessObjects;
using System.Xml.Serialization;

namespace YourWorldServer
{
    public class PlayerStream
    {
        public Player Player { get; set; }

        public Stream Stream { get; set; }
    }
}
