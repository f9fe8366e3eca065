using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support {
  //UDP listener for a port.
  public class SOLNOTECBroadcastListener : IDisposable {
    //Public Callbacks
    public Action<string> onConsole;               //trace
    public Action<string, Exception> onException;  //exceptions captured while listening
    public Action<string> onMessageReceived;       //the text of each received datagram
    public Action<IPEndPoint, string> onMessageReceivedFrom;	//endpoint + text of each datagram

    private int listenPort;
    private UdpClient udp;
    private Thread worker;
    private volatile bool running;    //whether the receive loop should keep running
    private readonly object sync = new object(); //guards Start()/Stop() lifecycle state

    //Constructor
    public SOLNOTECBroadcastListener(int port) {
      listenPort = port;
    } //SOLNOTECBroadcastListener(...)

    //True while the receive loop is running.
    public bool IsRunning { get { return running; } }

    public void Dispose() {
      onConsole?.Invoke("disposed: cleaning up stuff");
      Stop();
    } //Dispose

    public void Start() {
      UdpClient host = null;
      try {
        if (running) { return; } //receive loop already running.
        onConsole?.Invoke("start_listening() at port " + listenPort);

        host = new UdpClient(AddressFamily.InterNetwork);	//IPv4-only, like the broadcasting client
        host.ExclusiveAddressUse = false;	//not exclusive: another process may bind the same port
        host.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);	//SO_REUSEADDR for UDP
        host.Client.Bind(new IPEndPoint(IPAddress.Any, listenPort));	//bind the port before receiving from it
        // Both options must be set before Bind, because they have no effect on a socket that is
        // already bound.
        lock (sync) {	//Assign before IsRunning so a concurrent Stop() closes the right UdpClient.
          udp = host;
        } //lock
        // Set before the thread starts, otherwise receiveLoop could read false and return at once.
        running = true;
        worker = new Thread(() => receiveLoop(host));	//worker thread; captured client, so it cannot pick up a successor's client
        // A background thread does not keep the process alive if Stop() is never called.
        worker.IsBackground = true;
        worker.Name = "SOLNOTECBroadcastListener:" + listenPort;
        worker.Start();
      }
      catch (Exception e) {
        // Any failure from here on leaves the listener stopped, with no client registered.
        running = false;
        lock (sync) {
          if (udp == host) { //only release the client this call registered.
            udp = null;
          } //cleanup
        } //lock
        try { host?.Close(); }	//setup failure: do not leave the socket holding the port
        catch {
	}
        onException?.Invoke("error starting port listener", e);
      } //catch
    } //StartListening

    public void Stop() {
      try {
        if (!running && udp == null) { return; } //Idempotent stop.
        onConsole?.Invoke("stop_listening()");
        // Cleared before the close so the loop treats the resulting exception as a shutdown and
        // does not report it.
        running = false;

        UdpClient client;
        lock (sync) {
          client = udp;
          udp = null;
        } //lock
        try { client?.Close(); }	//Closing the client ends a blocking Receive() with an error, which is how the thread exits.
        catch {
        } //catch
        Thread thread = worker;
        worker = null;
        // Joining from the worker itself, for example from a callback, would block forever, so
        // that case is skipped.
        if (thread != null && thread != Thread.CurrentThread && thread.IsAlive) {
          if (!thread.Join(1500)) {	//Stop() must not hang callers; the socket is closed so the worker will exit on its own.
            onConsole?.Invoke("listener worker did not exit within 1.5 s after close");
          } //timeout
        } //join
      }	//try
      catch (Exception e) {
        onException?.Invoke("stop_listening()", e);
      } //catch
    } //StopListening

    //Loops Receive() calls on the UdpClient while the listener is running.
    private void receiveLoop(UdpClient client) {
      onConsole?.Invoke("listening at port " + listenPort);
      try {
        while (running) {
          // A fresh endpoint each pass; Receive() overwrites it with the sender's address.
          IPEndPoint remoteIp = new IPEndPoint(IPAddress.Any, 0);
          byte[] receiveBytes;
          try {
            receiveBytes = client.Receive(ref remoteIp);
          }
          catch (ObjectDisposedException) {
            // The client was closed by Stop(), which ends the loop.
            break;
          } //catch
          catch (SocketException e) {
            if (!running) { break; } //normal shutdown after close
            // A reset on this UDP socket is skipped silently and the loop keeps receiving.
            if (e.SocketErrorCode == SocketError.ConnectionReset) {
              continue;
            }
            onException?.Invoke("port listener receive", e);
            // The pause stops a persistent socket error from spinning the loop and flooding
            // onException.
            Thread.Sleep(250);
            continue;
          } //catch
          if (!running) { break; } //Stop() closed the socket: on Linux the blocked Receive returns an empty datagram from 0.0.0.0

          try {
            // ASCII decoding turns every byte above 0x7F into '?'.
            string data = Encoding.ASCII.GetString(receiveBytes);
            onConsole?.Invoke("received '" + data + "' from " + remoteIp);
            onMessageReceived?.Invoke(data);
            onMessageReceivedFrom?.Invoke(remoteIp, data);
          }	//try
          catch (Exception e2) {
            onException?.Invoke("processing received broadcast", e2);
          } //catch
        } //endwhile
      }	//try
      catch (Exception e3) {
        // Errors raised after Stop() are part of shutdown and are not reported.
        if (running) {
          onException?.Invoke("port listener loop", e3);
        } //running
      } //catch
      finally {
        onConsole?.Invoke("stopped listening at port " + listenPort);
      } //finally
    } //ReceiveMessages

  } //SOLNOTECBroadcastListener
} //namespace
