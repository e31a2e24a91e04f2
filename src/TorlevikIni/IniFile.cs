using System;
using System.IO;


namespace TorlevikIni
{
  /// <summary>
  /// reads [section] and key=value lines of an INI file
  /// </summary>
  public class IniFile
  {
    string path;

    public IniFile(string INIPath)
    {
      path = INIPath;
    }

    /// <returns>the value of key in section, or "" when absent</returns>
    public string IniReadValue(string Section, string Key)
    {
      string section = "";
      foreach (string raw in File.ReadAllLines(path))
      {
        string line = raw.Trim();
        int eq = line.IndexOf('=');
        if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
        else if ((eq > 0) && section.Equals(Section, StringComparison.OrdinalIgnoreCase)
          && line.Substring(0, eq).Trim().Equals(Key, StringComparison.OrdinalIgnoreCase))
        {
          return line.Substring(eq + 1).Trim();
        }
      }
      return "";
    }
  }
}
