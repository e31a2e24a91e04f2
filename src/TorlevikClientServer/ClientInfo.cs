/*
 * Wraps one accepted socket, splits the bytes it receives into delimiter-terminated messages and
 * hands each one to the OnRead subscribers. Read runs a blocking receive loop until the peer
 * closes, a socket error occurs or Close is called. Close may be called from a handler or from
 * another thread, and it acts only once.
 */
using System;
using System.Net.Sockets;
using System.Text;


namespace TorlevikClientServer
{
  public delegate void ConnectionRead(ClientInfo ci, string text);

  public class ClientInfo
  {
    public Socket Socket { get; private set; }
    public int ID { get; private set; }
    public string Delimiter = "\n";
    public event ConnectionRead OnRead;
    bool closed = false;

    internal ClientInfo(Socket socket, int id)
    {
      Socket = socket;
      ID = id;
    }

    /// <summary>
    /// reads the client until it closes, raising OnRead once per delimited message
    /// </summary>
    internal void Read()
    {
      byte[] buffer = new byte[1024];
      string pending = "";
      try
      {
        int count;
        while (!closed && (count = Socket.Receive(buffer)) > 0)
        {
          pending += Encoding.Default.GetString(buffer, 0, count);
          int pos;
          while (!closed && (pos = pending.IndexOf(Delimiter)) >= 0)
          {
            // The message keeps its delimiter. For example, with pending "A\nB" and the delimiter
            // "\n", the handler gets "A\n" and "B" waits for the next receive.
            string text = pending.Substring(0, pos + Delimiter.Length);
            pending = pending.Substring(text.Length);
            if (OnRead != null) OnRead(this, text);
          }
        }
      }
      catch (SocketException) { }
      catch (ObjectDisposedException) { }
      Close();
    }

    public void Send(string text)
    {
      Socket.Send(Encoding.Default.GetBytes(text));
    }

    public void Close()
    {
      // The lock makes the check-and-set atomic, so Read ending and an explicit Close racing each
      // other shut the socket down only once.
      lock (this)
      {
        if (closed) return;
        closed = true;
      }
      // Shutdown can throw when the peer has already dropped, and Close still has to run
      // afterwards.
      try { Socket.Shutdown(SocketShutdown.Both); }
      catch (SocketException) { }
      Socket.Close();
    }
  }
}
