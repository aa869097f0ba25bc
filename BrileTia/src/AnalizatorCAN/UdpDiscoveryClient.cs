using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AnalizatorCAN
{
  public class BridgeInfo
  {
    public string Device { get; set; } = "";
    public string Ip { get; set; } = "";
    public int TcpPort { get; set; }
  }

  /// <summary>
  /// Finds bridges by broadcasting a text request on every IPv4 subnet and reading the JSON
  /// replies.
  /// </summary>
  public class UdpDiscoveryClient
  {
    private readonly int _port;
    private const string DISCOVERY_MSG = "DISCOVER_BRIDGE";

    /// <summary>
    /// Creates a new instance of UdpDiscoveryClient.
    /// </summary>
    /// <param name="port">The remote port to send packets to during broadcast.</param>
    public UdpDiscoveryClient(int port)
    {
      _port = port;
    }

    /// <summary>
    /// Sends a UDP discovery packet on all local network interfaces and waits for responses.
    /// </summary>
    /// <param name="timeoutMs">How long to wait for responses (in milliseconds).</param>
    public async Task<List<BridgeInfo>> DiscoverAsync(int timeoutMs = 1000)
    {
      var results = new List<BridgeInfo>();
      using var udp = new UdpClient();
      udp.EnableBroadcast = true;

      var request = Encoding.UTF8.GetBytes(DISCOVERY_MSG);

      // foreach local NIC, calculate its subnet broadcast and send
      foreach (var ep in GetBroadcastEndpoints(_port))
      {
        await udp.SendAsync(request, request.Length, ep);
      }

      var start = DateTime.Now;
      // Collects every reply within the window rather than returning at the first; polling
      // Available with a 50 ms delay avoids blocking on ReceiveAsync once the time is up.
      while ((DateTime.Now - start).TotalMilliseconds < timeoutMs)
      {
        if (udp.Available > 0)
        {
          var rsp = await udp.ReceiveAsync();
          try
          {
              var json = Encoding.UTF8.GetString(rsp.Buffer);
              var info = JsonSerializer.Deserialize<BridgeInfo>(json);
              if (info != null)
              {
                  // The address comes from the sender of the packet and replaces whatever the JSON
                  // held.
                  info.Ip = rsp.RemoteEndPoint.Address.ToString();
                  results.Add(info);
              }
          }
          catch { /* ignore malformed */ }
          continue;
        }
        await Task.Delay(50);
      }
      return results;
    }

    /// <summary>
    /// Computes all IPv4 broadcast endpoints across local network interfaces.
    /// </summary>
    /// <param name="port">The UDP port to use in each endpoint.</param>
    /// <returns>Enumerable of broadcast IPEndPoints.</returns>
    private IEnumerable<IPEndPoint> GetBroadcastEndpoints(int port)
    {
      foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
      {
        if (ni.OperationalStatus != OperationalStatus.Up)
          continue;

        var props = ni.GetIPProperties();
        foreach (var uni in props.UnicastAddresses)
        {
          if (uni.Address.AddressFamily != AddressFamily.InterNetwork)
            continue;     // skip non-IPv4

          var ip = uni.Address;
          var mask = uni.IPv4Mask;
          if (mask == null)
            continue;

          // compute broadcast address
          var broadcast = GetBroadcast(ip, mask);
          yield return new IPEndPoint(broadcast, port);
        }
      }
    }

    private IPAddress GetBroadcast(IPAddress ip, IPAddress mask)
    {
      var ipBytes = ip.GetAddressBytes();
      var maskBytes = mask.GetAddressBytes();
      var broadcast = new byte[4];

      for (int i = 0; i < 4; i++)
        broadcast[i] = (byte)(ipBytes[i] | ~maskBytes[i]);

      return new IPAddress(broadcast);
    }
  }
}
