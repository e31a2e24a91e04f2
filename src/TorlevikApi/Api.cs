/*
 * Small static helpers for file names, whole-file text reads and writes, unique identifiers and
 * repeated strings. Each method stands alone and wraps one framework call or a short loop. The
 * two-argument StrToFile always overwrites, while the three-argument one appends when additive is
 * true.
 */
using System;
using System.IO;
using System.Text;


namespace TorlevikApi
{
  public static class Api
  {
    // file name without folder and extension
    public static string JustStem(string path)
    {
      return Path.GetFileNameWithoutExtension(path);
    }

    public static void StrToFile(string text, string file)
    {
      StrToFile(text, file, false);
    }

    // writes text to file, or appends it when additive
    public static void StrToFile(string text, string file, bool additive)
    {
      if (additive) File.AppendAllText(file, text);
      else File.WriteAllText(file, text);
    }

    public static string FileToStr(string file)
    {
      return File.ReadAllText(file);
    }

    // unique string for temporary file names
    public static string Ident()
    {
      // The N format gives 32 hex digits with no hyphens or braces, so the result can sit inside a
      // file name.
      return Guid.NewGuid().ToString("N");
    }

    public static string Replicate(string text, int count)
    {
      StringBuilder sb = new StringBuilder();
      // A zero or negative count skips the loop and yields an empty string.
      for (int ii = 0; ii < count; ii++) sb.Append(text);
      return sb.ToString();
    }

    public static string Space(int count)
    {
      return Replicate(" ", count);
    }

    public static string Iif(bool condition, string a, string b)
    {
      return condition ? a : b;
    }
  }
}
