/*
 * Starts the LorveRex service in-process on a fresh loopback port with a generated INI, then
 * checks its line-based answers over TCP. Start rewrites the INI beside the test assembly and
 * bumps the shared port. The INI, the log, the console and the environment variable are all
 * shared, so test parallelization is disabled. Ask sends every line in one write and reads until
 * the service closes the connection, which DISCONNECT causes, so the answers split on newlines end
 * with an empty entry.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

using LorveRex;

[assembly: CollectionBehavior(DisableTestParallelization = true)]


namespace LorveRex.Tests
{
  public class ServiceLorveRexTests
  {
    static int port = 9180;
    static string exePath = typeof(ServiceLorveRex).Assembly.Location;
    /// <summary>
    /// The article name is padded to 30 characters so the request has a fixed width.
    /// </summary>
    static string plu = "PLU=000100012320261231001234" + "Pommes Golden".PadRight(30);
    static string status = "3000050000000000 TL2B32 stand-in scale\r1000050000000000";

    // writes LorveRex.ini beside the exe ({0} = port, null = no INI) and starts the service as Program -c does
    static ServiceLorveRex Start(string ini, bool isService = false)
    {
      // Incrementing before use gives each service a port that no earlier test bound, so a
      // listener that is still closing cannot block it.
      port++;
      string iniPath = Path.ChangeExtension(exePath, ".ini");
      // A null ini deletes the file, which exercises the missing-settings path.
      if (ini == null) File.Delete(iniPath);
      else File.WriteAllText(iniPath, "[LorveRex]\n" + string.Format(ini, port) + "\n");
      ServiceLorveRex serv = new ServiceLorveRex();
      serv.isService = isService;
      serv.start();
      return serv;
    }

    // sends the lines in one write and reads the answers until the service closes the connection
    static string[] Ask(params string[] lines)
    {
      using (TcpClient client = new TcpClient("127.0.0.1", port))
      {
        NetworkStream stream = client.GetStream();
        byte[] data = Encoding.ASCII.GetBytes(string.Join("\n", lines) + "\n");
        stream.Write(data, 0, data.Length);
        // ReadToEnd returns only when the service closes the connection, so every request list has
        // to contain a line that makes it close.
        return new StreamReader(stream).ReadToEnd().Split('\n');
      }
    }

    [Fact]
    public void UnknownLinesAndDisconnect()
    {
      ServiceLorveRex serv = Start("port={0}");
      try
      {
        // HELLO and TICKET are each answered with Unknown command. DISCONNECT returns OK and ends
        // the connection, so TEST gets no answer, and the final newline produces the empty last
        // entry.
        Assert.Equal(new[] { "Unknown command ", "Unknown command ", "OK", "" }, Ask("HELLO", "TICKET=0001", "DISCONNECT", "TEST"));
      }
      finally { serv.stop(); }
    }

    [Fact]
    public void EmulationAnswersTicketsAndPlu()
    {
      ServiceLorveRex serv = Start("port={0}\ndepartments=1, 2\nemulmode=1");
      try
      {
        string[] ans = Ask("TICKET=00015000131226", "TICKET=????5001131226", "TICKET=00029999131226", plu, "DISCONNECT");
        Assert.Equal("<li><typ>0</typ><plu>000301</plu><q>00000000285</q><prix>00000000684</prix></li><tot>00000000684</tot> ", ans[0]);
        Assert.EndsWith("<tot>00000001978</tot> ", ans[1]);
        Assert.Equal("NOTFOUND ", ans[2]);
        Assert.Equal("10020700000002000010000000000000000Torlevik T[ 1|15] ", ans[3]);
        Assert.Equal("OK", ans[4]);
      }
      finally { serv.stop(); }
    }

    [Fact]
    public void SettingsErrorsStartNoServer()
    {
      // Settings errors are printed to the console rather than thrown, so the output is captured.
      // No listener opens, so connecting raises SocketException.
      TextWriter console = Console.Out;
      StringWriter output = new StringWriter();
      Console.SetOut(output);
      try
      {
        Start(null).stop();
        Assert.Throws<SocketException>(() => Ask("TEST"));
        // This INI has no port line. Across the two runs, the output must contain both the
        // missing-file message and the bad-format message.
        Start("timeout=100").stop();
        Assert.Throws<SocketException>(() => Ask("TEST"));
      }
      finally { Console.SetOut(console); }
      Assert.Contains("File not found : " + Path.ChangeExtension(exePath, ".ini"), output.ToString());
      Assert.Contains("Bad format : ", output.ToString());
    }

    [Fact]
    public void ServiceModeLogsToFile()
    {
      string logPath = Path.ChangeExtension(exePath, ".log");
      File.Delete(logPath);
      // With isService true, messages go to the log beside the exe instead of the console. The log
      // is read only after stop, so the stopping line is already in it.
      ServiceLorveRex serv = Start("port={0}\ntimeout=5\ndepartments=3\nemulmode=1", true);
      Assert.Equal("OK", Ask("DISCONNECT")[0]);
      serv.stop();
      string log = File.ReadAllText(logPath);
      foreach (string line in new[] { "Port = " + port, "TimeOut = 5 ms", "Activating department 0003", "Using emulation mode", "Received from 127.0.0.1(1) : DISCONNECT", "Stopping service on " })
      {
        Assert.Contains(line, log);
      }
    }

    [Fact]
    public void ScaleAnswersTickets()
    {
      string tickets = Path.Combine(Path.GetDirectoryName(exePath), "tickets.txt");
      // The environment variable below points the service at this ticket file, so the expected
      // answers come from its rows. Ticket 1/5000 has two rows, and their prices 684 + 780 give a
      // total of 1464.
      File.WriteAllText(tickets, "1 5000 131226 0 301 285 684\n1 5000 131226 2 6301 5 780\n2 7000 131226 0 412 26 42\n");
      Environment.SetEnvironmentVariable("TL2B32_TICKETS", tickets);
      ServiceLorveRex serv = Start("port={0}\ntimeout=1\ndepartments=1,2");
      try
      {
        // The third request asks department 1 for ticket 7000, which exists only under department
        // 2, so the answer is NOTFOUND.
        string[] ans = Ask("TICKET=00015000131226", "TICKET=????7000131226", "TICKET=00017000131226", "DISCONNECT");
        Assert.Equal("<li><typ>0</typ><plu>000301</plu><q>00000000285</q><prix>00000000684</prix></li>"
          + "<li><typ>2</typ><plu>006301</plu><q>00000000005</q><prix>00000000780</prix></li><tot>00000001464</tot> ", ans[0]);
        Assert.Equal("<li><typ>0</typ><plu>000412</plu><q>00000000026</q><prix>00000000042</prix></li><tot>00000000042</tot> ", ans[1]);
        Assert.Equal("NOTFOUND ", ans[2]);
      }
      finally { serv.stop(); }
    }

    [Fact]
    public void ScaleAnswersTestAndPlu()
    {
      ServiceLorveRex serv = Start("port={0}");
      try
      {
        string[] ans = Ask("TEST", plu, "DISCONNECT");
        Assert.Equal(status + " ", ans[0]);
        Assert.Equal("10020700000001000001230000000000000Pommes Golden ", ans[1]);
      }
      finally { serv.stop(); }
    }

    [Fact]
    public void AutoCallExchangesFilesWithScale()
    {
      // AutoCall is called directly with the status request. Its message must equal the TEST
      // answer without that answer's trailing space.
      TransL2.Tl2Result tl2 = TransL2.AutoCall("0000050000000000");
      Assert.Equal(0, tl2.ErrorCode);
      Assert.Equal(status, tl2.Message);
    }
  }
}
