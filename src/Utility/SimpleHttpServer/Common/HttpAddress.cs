namespace DALRORO.Utility.SimpleHttpServer.Common
{
    /// <summary>
    /// Host and port of a server; two addresses are equal when both match.
    /// </summary>
    internal class HttpAddress
    {
        public HttpAddress(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public string Host { get; private set; }
        public int Port { get; private set; }

        public override bool Equals(object obj)
        {
            HttpAddress other = obj as HttpAddress;
            return other != null && Host == other.Host && Port == other.Port;
        }

        /// <summary>
        /// A null Host hashes as "", so it does not throw, and equal addresses always hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return (Host ?? "").GetHashCode() ^ Port;
        }

        public override string ToString()
        {
            return string.Format("http://{0}:{1}", Host, Port);
        }
    }
}
