using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace OrigoDB.Enterprise.Networking
{
    /// <summary>A TCP address, "host:port"; host "*" listens on every address.</summary>
    [Serializable]
    public class Endpoint
    {
        public Endpoint(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public string Host { get; set; }
        public int Port { get; private set; }

        /// <summary>Reads "host:port"; a missing host or port is taken from defaults; throws when malformed.</summary>
        public static Endpoint Parse(string text, Endpoint defaults)
        {
            var parts = (text ?? "").Trim().Split(':');
            if (parts.Length > 2) throw new FormatException("Endpoint is malformed: " + text);
            var host = parts[0].Length > 0 ? parts[0] : defaults == null ? null : defaults.Host;
            int port;
            if (parts.Length == 2 && parts[1].Length > 0)
            {
                if (!int.TryParse(parts[1], out port) || port < 1 || port > 65535)
                    throw new FormatException("Endpoint port is malformed: " + text);
            }
            else if (defaults != null) port = defaults.Port;
            else throw new FormatException("Endpoint has no port: " + text);
            if (host == null) throw new FormatException("Endpoint has no host: " + text);
            return new Endpoint(host, port);
        }

        public TcpListener CreateListener()
        {
            return new TcpListener(Host == "*" ? IPAddress.Any : Dns.GetHostAddresses(Host).First(), Port);
        }

        /// <summary>
        /// A client connected to this endpoint. A refused connection is tried again for two seconds:
        /// in a switchover the new master opens its sync endpoint while the old one connects to it.
        /// </summary>
        public TcpClient CreateClient()
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return new TcpClient(Host, Port);
                }
                catch (SocketException e)
                {
                    if (e.SocketErrorCode != SocketError.ConnectionRefused || attempt == 10) throw;
                    Thread.Sleep(200);
                }
            }
        }

        public override string ToString()
        {
            return Host + ":" + Port;
        }
    }

    public static class EndpointDefaults
    {
        public static Endpoint Native { get { return new Endpoint("127.0.0.1", 7331); } }
        public static Endpoint LocalSync { get { return new Endpoint("127.0.0.1", 7332); } }
    }
}
