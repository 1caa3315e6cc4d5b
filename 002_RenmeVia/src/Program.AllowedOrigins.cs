/*
 * Collects the host names and IPv4 addresses under which this machine can be reached, for an
 * origin check that compares only the host part. BuildAllowedOriginHosts starts a case-insensitive
 * set with the loopback names and the machine's own names. It then adds the host of the configured
 * URL and each address that EnumerateLocalIpv4Addresses yields from active interfaces.
 */
using System.Net;
using System.Net.NetworkInformation;

internal partial class Program
{
    internal static HashSet<string> BuildAllowedOriginHosts(string? configuredSelfQrHost)
    {
        var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "localhost", "127.0.0.1", "::1", Environment.MachineName, Dns.GetHostName()
        };

        // Only an absolute URI adds a host; null, empty or a bare name without a scheme fails
        // TryCreate and adds nothing.
        if (Uri.TryCreate(configuredSelfQrHost, UriKind.Absolute, out var selfQrUri))
            hosts.Add(selfQrUri.Host);

        foreach (var address in EnumerateLocalIpv4Addresses())
            hosts.Add(address);

        return hosts;
    }

    internal static IEnumerable<string> EnumerateLocalIpv4Addresses()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                continue;

            var props = nic.GetIPProperties();
            foreach (var unicast in props.UnicastAddresses)
            {
                var address = unicast.Address;
                if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || IPAddress.IsLoopback(address))
                    continue;

                var ip = address.ToString();
                if (ip.StartsWith("169.254.", StringComparison.Ordinal))
                    continue;

                yield return ip;
            }
        }
    }
}
