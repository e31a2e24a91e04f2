/*
 * Installs or uninstalls the running executable as a service through the installer framework,
 * which runs InstallerClass; each method returns false instead of throwing when installation
 * fails.
 */
using System.Configuration.Install;
using System.Reflection;

namespace SelfInstallerNS
{
  public static class SelfInstaller
  {
    private static readonly string _exePath = Assembly.GetExecutingAssembly().Location;

    public static bool InstallMe()
    {
      try
      {
        ManagedInstallerClass.InstallHelper(new[] { _exePath });
      }
      catch
      {
        return false;
      }
      return true;
    }

    public static bool UninstallMe()
    {
      try
      {
        ManagedInstallerClass.InstallHelper(new[] { "/u", _exePath });
      }
      catch
      {
        return false;
      }
      return true;
    }
  }
}
