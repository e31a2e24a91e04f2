using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;


namespace TorlevikClientServer
{
  // returns true to accept the new client
  public delegate bool ClientEvent(Server serv, ClientInfo new_client);

  /// <summary>
  /// TCP server : each client is read on its own thread
  /// </summary>
  public class Server
  {
    TcpListener listener;
    ClientEvent connect;
    List<ClientInfo> clients = new List<ClientInfo>();
    int lastId = 0;

    public Server(int port, ClientEvent connectCallback)
    {
      connect = connectCallback;
      listener = new TcpListener(IPAddress.Any, port);
      listener.Start();
      new Thread(Accept) { IsBackground = true }.Start();
    }

    void Accept()
    {
      try
      {
        while (true)
        {
          ClientInfo ci = new ClientInfo(listener.AcceptSocket(), ++lastId);
          if (!connect(this, ci))
          {
            ci.Close();
            continue;
          }
          lock (clients) clients.Add(ci);
          new Thread(() => Serve(ci)) { IsBackground = true }.Start();
        }
      }
      catch (SocketException) { }         // listener stopped
      catch (ObjectDisposedException) { }
    }

    void Serve(ClientInfo ci)
    {
      ci.Read();
      lock (clients) clients.Remove(ci);
    }

    /// <summary>
    /// stops listening and closes the clients
    /// </summary>
    public void Close()
    {
      listener.Stop();
      lock (clients)
      {
        foreach (ClientInfo ci in clients) ci.Close();
      }
    }
  }
}
