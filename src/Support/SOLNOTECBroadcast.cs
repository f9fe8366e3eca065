using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SOLNOTEC.Support {
  public class SOLNOTECBroadcast : IDisposable {
    //Public callbacks.
    public Action<string> onConsole;               //trace of every broadcast
    public Action<string, Exception> onException;  //exceptions captured at broadcast time
    public Action<string> onMessage;

    private int broadcastPort;
    private UdpClient udp;

    public SOLNOTECBroadcast(int port) {
      broadcastPort = port;
      udp = new UdpClient(AddressFamily.InterNetwork);	//IPv4-only
      udp.EnableBroadcast = true;
    }

    //Closes the sender; any later send raises onException instead of transmitting.
    public void Dispose() {
      onConsole?.Invoke("disposed: cleaning up stuff");
      // Clearing the field first makes later sends fail the null check; Close errors are
      // swallowed.
      UdpClient client = udp;
      udp = null;
      try { client?.Close(); }
      catch { }
    } //udp.Close()

    //Sends the text to the limited broadcast address (255.255.255.255).
    public void Send(string message) {
      Send(message, IPAddress.Broadcast);
    } //client.Send(...)

    //Same, but to a chosen broadcast address.
    public void Send(string message, IPAddress broadcastAddress) {
      try {
        // Single read, so a concurrent Dispose cannot null it between check and send.
        UdpClient client = udp;
        if (client == null) { throw new ObjectDisposedException("SOLNOTECBroadcast"); } //client.Send(...)
        if (broadcastAddress == null) { throw new ArgumentNullException("broadcastAddress"); }
        onConsole?.Invoke("broadcasting to " + broadcastAddress + ":" + broadcastPort + " · " + message);
        // Non-ASCII characters become '?'; a null message sends an empty datagram.
        byte[] data = Encoding.ASCII.GetBytes(message ?? string.Empty);
        client.Send(data, data.Length, new IPEndPoint(broadcastAddress, broadcastPort));
        onConsole?.Invoke("sent to " + broadcastAddress + ":" + broadcastPort);
      }	//try
      catch (Exception e) {
        // Disposal, null address and socket errors all end here, dropped if onException is unset.
        onException?.Invoke("register broadcasting", e);
      } //catch
    } //send

  } //class
} //namespace
