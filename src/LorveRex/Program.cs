/*
 * Chooses how the executable runs from one command-line switch: with none it hands a
 * ServiceLorveRex to the Windows service controller; otherwise it installs or uninstalls itself,
 * runs the same service object in the console until ESC, or sends one fixed command to the scale
 * and prints the result. InstallerClass is what the install and uninstall paths run, and it names
 * the service after the executable's file stem, the same name the service gives itself.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Reflection;
using System.Configuration.Install;

using TorlevikApi;



namespace LorveRex
{
  /// <summary>
  /// RunInstaller(true) lets InstallHelper, which SelfInstaller calls on this assembly, find and
  /// run this class.
  /// </summary>
  [System.ComponentModel.RunInstaller(true)]
  public class InstallerClass : Installer
  {
    public InstallerClass()
    {
      var serviceInstaller = new ServiceInstaller();
      var processInstaller = new ServiceProcessInstaller();

      // set the service name
      serviceInstaller.ServiceName = Api.JustStem(Assembly.GetExecutingAssembly().Location);

      // for the display, a customizable name, but same as ServiceName
      serviceInstaller.DisplayName = serviceInstaller.ServiceName;

      // set the description
      serviceInstaller.Description = @"Torlevik link to Mira Scales © ZALLAREL";

      // set this to run when the system starts
      serviceInstaller.StartType = ServiceStartMode.Automatic;
      Installers.Add(serviceInstaller);

      // runs under LocalSystem account (no logon needed)
      processInstaller.Account = ServiceAccount.LocalSystem;
      processInstaller.Username = null;
      processInstaller.Password = null;

      Installers.Add(processInstaller);
    }
  }



  static class Program
  {
    static void Main(string[] args)
    {
      bool isServ = true;
      // Only a single argument of two or more characters starting with - or / counts as a switch,
      // e.g. /C or -install; anything else, including an unknown switch such as -x, leaves isServ
      // true and starts as a service.
      if ((args != null) && (args.Length == 1) && (args[0].Length > 1) && ((args[0][0] == '-') || (args[0][0] == '/')))
      {
        switch(args[0].Substring(1).ToLower())
        {
          case "install" : case "i" :
            isServ = false;
            SelfInstallerNS.SelfInstaller.InstallMe();
            Console.WriteLine("\r\n\rPress any key to quit");
            Console.ReadKey(true);
            break;

          case "uninstall" : case "u" :
            isServ = false;
            SelfInstallerNS.SelfInstaller.UninstallMe();
            Console.WriteLine("\r\n\rPress any key to quit");
            Console.ReadKey(true);
            break;

          case "console" : case "c" :
            Console.WriteLine("Torlevik link to Mira scales");
            Console.WriteLine("© ZALLAREL sprl");
            Console.WriteLine("Service started in console application mode : press ESC to quit");
            Console.WriteLine("");
            isServ = false;
            ServiceLorveRex ox_serv = new ServiceLorveRex();
            // Set before start() so Log prints to the console and a failed start only returns
            // instead of calling Stop.
            ox_serv.isService = false;
            ox_serv.start();
            while (true)
            {
              ConsoleKeyInfo key = Console.ReadKey(true);
              if (key.KeyChar == 27) break;
            }
            ox_serv.stop();
            break;

          case "t": case "test" :
            Console.WriteLine("Torlevik link to Mira scales");
            Console.WriteLine("© ZALLAREL sprl");
            Console.WriteLine("Service started in console test mode");
            Console.WriteLine("");
            Console.WriteLine("Sending 0000050000000000 to scale");
            // AutoCall runs one whole exchange through temporary files, not the OpenPort and
            // ExecString path the service uses.
            TransL2.Tl2Result tl2 = TransL2.AutoCall("0000050000000000");
            if (tl2.ErrorCode != 0)
            {
              Console.WriteLine(tl2.ErrorLib + " " + tl2.ErrorCode);
            }
            else
            {
              Console.WriteLine("Test OK !");
            }
            Console.WriteLine("");
            Console.WriteLine("Press ESC to quit");
            while (true)
            {
              ConsoleKeyInfo key = Console.ReadKey(true);
              if (key.KeyChar == 27) break;
            }
            isServ = false;
            break;
        }
      }

      if (isServ)
      {
        ServiceLorveRex ox_serv = new ServiceLorveRex();
        // Same file-stem name the installer registers.
        ox_serv.ServiceName = Api.JustStem(Assembly.GetExecutingAssembly().Location);
        ServiceBase[] ServicesToRun = new ServiceBase[] { ox_serv };
        ServiceBase.Run(ServicesToRun);
      }
    }
  }
}
