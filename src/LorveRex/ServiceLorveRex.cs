/*
 * Runs a line-based TCP server that turns text commands from clients into scale operations.
 * start() reads settings from an INI file next to the executable and fills the static fields of
 * TorlevikTL2. Only then does it open the server, whose ClientConnect callback sets a newline
 * delimiter and wires ReadData to each new client. ReadData handles all clients behind one lock.
 * It sends TEST, TICKET= and PLU= commands to TorlevikTL2 and replies with the answer followed by
 * a space and newline. The same start and stop pair serves the service callbacks and console mode,
 * and isService chooses between a log file and the console.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.ServiceProcess;
using System.Reflection;
using System.IO;
using System.Net;
using System.Configuration.Install;

using TorlevikIni;
using TorlevikApi;





namespace LorveRex
{
  public class ServiceLorveRex : ServiceBase
  {
    /// <summary>
    /// Empty until start() derives it; stop() tests it before logging.
    /// </summary>
    string logFile = "";
    public bool isService = true;
    TorlevikClientServer.Server ox_server = null;
    object ThreadLock = new Object();
    bool logreturn = false;

    #region Constructeur
    public ServiceLorveRex()
    {
      InitializeComponent();
    }
    #endregion


    public void start()
    {
      // Load INI file
      string exePath = Assembly.GetExecutingAssembly().Location;
      // Everything from the last dot on is replaced, e.g. C:\svc\LorveRex.exe gives
      // C:\svc\LorveRex.log and C:\svc\LorveRex.ini.
      int pointpos = exePath.LastIndexOf(".");
      logFile = exePath.Substring(0, pointpos) + ".log";
      Log("Starting service on " + DateTime.Now.ToString());

      string iniPath = exePath.Substring(0, pointpos) + ".ini";
      if (!File.Exists(iniPath))
      {
        Log("File not found : " + iniPath);
        if (isService) Stop();
        return;
      }

      IniFile iniFile = new IniFile(iniPath);
      string value = iniFile.IniReadValue("LorveRex", "port");
      // An empty port value stops startup, but a present non-numeric one falls back to 9100 below.
      if (value == "")
      {
        Log("Bad format : " + iniPath);
        if (isService) Stop();
        return;
      }

      int serverPort = 9100;
      bool ok = Int32.TryParse(value, out serverPort);
      if (!ok) serverPort = 9100;
      Log("Port = " + serverPort);

      value = iniFile.IniReadValue("LorveRex", "timeout");
      // TryParse writes 0 into TimeOut when it fails, so the fallback to 100 has to follow it.
      ok = Int32.TryParse(value, out TorlevikTL2.TimeOut);
      if (!ok) TorlevikTL2.TimeOut = 100;
      Log("TimeOut = " + TorlevikTL2.TimeOut + " ms");

      value = iniFile.IniReadValue("LorveRex", "departments");
      // Each entry is trimmed and left-padded to four digits, e.g. "5, 12" gives 0005 and 0012; an
      // empty value gives a single entry 0000.
      TorlevikTL2.Departments = value.Split(',');
      for (int ii=0; ii<TorlevikTL2.Departments.Length; ii++)
      {
        TorlevikTL2.Departments[ii] = TorlevikTL2.Departments[ii].Trim().PadLeft(4, '0');
        Log("Activating department " + TorlevikTL2.Departments[ii]);
      }

      logreturn = (iniFile.IniReadValue("LorveRex", "logreturn") == "1");
      TorlevikTL2.EmulMode = (iniFile.IniReadValue("LorveRex", "emulmode") == "1");
      if (TorlevikTL2.EmulMode) Log("Using emulation mode");

      // Created only after every setting is in place; each early return above leaves ox_server
      // null, and stop() then skips closing.
      ox_server = new TorlevikClientServer.Server(serverPort, ClientConnect);
    }



    // enregistre les événements du client et retourne true pour accepter la connexion
    private bool ClientConnect(TorlevikClientServer.Server serv, TorlevikClientServer.ClientInfo new_client)
    {
      string ipaddress = ((IPEndPoint)new_client.Socket.RemoteEndPoint).Address.ToString();
      Log("Client connected from " + ipaddress + "(" + new_client.ID + ")");
      // Reads are split on newline; ReadData still strips any \n left in the text.
      new_client.Delimiter = "\n";
      new_client.OnRead += new TorlevikClientServer.ConnectionRead(ReadData);
      return true;
    }


    /// <summary>
    /// envoie tous les messages reçu par le client au controleur général
    /// </summary>
    private void ReadData(TorlevikClientServer.ClientInfo ci, string text)
    {
      // One lock shared by all clients runs commands one at a time, so exchanges from different
      // connections never interleave here.
      lock (ThreadLock)
      {
        string ipaddress = ((IPEndPoint)ci.Socket.RemoteEndPoint).Address.ToString();
        text = text.Replace("\n", "");
        Log("Received from " + ipaddress + "(" + ci.ID + ") : " + text);

        if (text == "TEST")
        {
          string ans = TorlevikTL2.Test();
          if (logreturn) Log("Return to " + ipaddress + "(" + ci.ID + ") : " + ans);
          ci.Send(ans + " \n");
        }
        else if (text == "DISCONNECT")
        {
          ci.Send("OK\n");
          ci.Close();
        }
        else if ((text.Length == 21) && (text.Substring(0, 7) == "TICKET="))
        {
          string[] depts;
          // Departments are tried in INI order, and the search stops at the first answer that is
          // not NOTFOUND, so an error or BUSY also ends it.
          if (text.Substring(7, 4) == "????") depts = TorlevikTL2.Departments;
          else depts = new string[] { text.Substring(7, 4) };
          string ans = "No department in the INI file !";
          foreach (string dept in depts)
          {
            ans = TorlevikTL2.ReadTicket(dept + text.Substring(11, 10));
            if (ans != "NOTFOUND") break;
          }
          if (logreturn) Log("Return to " + ipaddress + "(" + ci.ID + ") : " + ans);
          ci.Send(ans + " \n");
        }
        else if ((text.Length == 58) && (text.Substring(0, 4) == "PLU="))
        {
          string ans = TorlevikTL2.CreatePlu(text.Substring(4, 54));
          if (logreturn) Log("Return to " + ipaddress + "(" + ci.ID + ") : " + ans);
          ci.Send(ans + " \n");
        }
        else ci.Send("Unknown command \n");
      }
    }

    protected override void OnStart(string[] args)
    {
      start();
    }




    /// <summary>
    /// arrete les recherches et ferme le point d'écoute
    /// </summary>
    public void stop()
    {
      if (ox_server != null)
      {
        if (logFile != "") Log("Stopping service on " + DateTime.Now.ToString());
        ox_server.Close();
      }
    }

    protected override void OnStop()
    {
      stop();
    }



    public void Log(string chaine)
    {
      // The third StrToFile argument is false only for the startup line and true for every other
      // line.
      if (isService) Api.StrToFile(chaine + "\r\n", logFile, chaine.IndexOf("Starting service on") == -1);
      else Console.WriteLine(chaine);
    }
    #region Composant de conception

    /// <summary> 
    /// Variable nécessaire au concepteur.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary> 
    /// Nettoyage des ressources utilisées.
    /// </summary>
    /// <param name="disposing">true si les ressources managées doivent être supprimées ; sinon, false.</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    #region Code généré par le Concepteur de composants

    /// <summary> 
    /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas 
    /// le contenu de cette méthode avec l'éditeur de code.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.ServiceName = Api.JustStem(Assembly.GetExecutingAssembly().Location);
    }
    #endregion

    #endregion
  }
}
