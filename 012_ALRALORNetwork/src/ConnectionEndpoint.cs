using System;
using System.Collections.Generic;

namespace ALRALOR.Network
{
    /// <summary>
    /// Where a gameplay connection goes: the public server from NetworkConfig, or the personal
    /// (local) server started by LocalServerLauncher with its launch secret in a header. The
    /// secret never appears in ToString or logs.
    /// </summary>
    public sealed class ConnectionEndpoint
    {
        /// <summary>Header the personal server's relay checks (WebSocketRelay.LaunchSecretHeader).</summary>
        public const string LaunchSecretHeader = "X-U2-Launch-Secret";

        private readonly Dictionary<string, string> headers;

        private ConnectionEndpoint(string url, uint expectedProtocolVersion, Dictionary<string, string> headers)
        {
            Url = url ?? throw new ArgumentNullException(nameof(url));
            ExpectedProtocolVersion = expectedProtocolVersion;
            this.headers = headers ?? new Dictionary<string, string>();
            IsLocalAddress = IsLocalUrl(url);
            CarriesLaunchSecret = this.headers.ContainsKey(LaunchSecretHeader);
        }

        public string Url { get; }
        public uint ExpectedProtocolVersion { get; }
        public bool IsLocalAddress { get; }
        public bool CarriesLaunchSecret { get; }

        public static ConnectionEndpoint Public(NetworkConfig config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            return new ConnectionEndpoint(config.ServerUrl ?? string.Empty, config.ServerProtocolVersion, null);
        }

        /// <summary>The personal server on this machine's loopback, authenticated by its launch secret.</summary>
        public static ConnectionEndpoint Personal(int wsPort, string secret)
        {
            if (wsPort <= 0 || wsPort > 65535) throw new ArgumentOutOfRangeException(nameof(wsPort));
            if (string.IsNullOrEmpty(secret)) throw new ArgumentException("launch secret is empty", nameof(secret));
            return new ConnectionEndpoint($"ws://127.0.0.1:{wsPort}/", ClientProtocol.Version,
                new Dictionary<string, string> { { LaunchSecretHeader, secret } });
        }

        /// <summary>True for localhost, 127.0.0.0/8 and ::1 hosts.</summary>
        public static bool IsLocalUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return false;
            string host = uri.Host.Trim('[', ']');
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
            return System.Net.IPAddress.TryParse(host, out var address) && System.Net.IPAddress.IsLoopback(address);
        }

        /// <summary>A copy for the socket, so nobody can change the endpoint's own headers.</summary>
        public Dictionary<string, string> CopyHeaders() => new Dictionary<string, string>(headers);

        public override string ToString() => Url + (CarriesLaunchSecret ? " (launch secret)" : string.Empty);
    }
}
