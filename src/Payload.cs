using System.IO;

namespace YourWorldServer
{
    /// <summary>
    /// read buffer and stream of a client connection
    /// </summary>
    public class Payload
    {
        public byte[] Buffer { get; set; }

        public Stream Stream { get; set; }
    }
}
