/*
 * Holds the scale settings loaded by ServiceLorveRex and performs the three scale operations it
 * dispatches: a fixed test exchange, writing a PLU record and reading a ticket. Each live
 * operation follows the same sequence under the IsBusy flag: answer BUSY if set, set it, OpenPort,
 * one or more ExecString calls, ClosePort, clear it. Every exit after setting the flag clears it
 * again, otherwise all later calls would answer BUSY. EmulMode returns fixed answers without
 * opening the port.
 */
using System;
using System.Threading;

using TorlevikApi;


namespace LorveRex
{
  public static class TorlevikTL2
  {
    /// <summary>
    /// Milliseconds slept after each ticket line added in ReadTicket; set from the INI timeout key.
    /// </summary>
    public static int TimeOut = 100;
    public static bool EmulMode = false;
    public static bool IsBusy = false;
    /// <summary>
    /// Four-character department codes tried in order for a ???? ticket request; null until start()
    /// fills it.
    /// </summary>
    public static string[] Departments;

    public static string Test()
    {
      if (IsBusy) return "BUSY";
      IsBusy = true;

      TransL2.Tl2Result tl2 = TransL2.OpenPort();
      if (tl2.ErrorCode != 0)
      {
        IsBusy = false;
        return tl2.ErrorLib;
      }

      tl2 = TransL2.ExecString("0000050000000000");
      string ans;
      if (tl2.ErrorCode != 0) ans = tl2.ErrorLib;
      else ans = tl2.Message;

      TransL2.ClosePort();
      IsBusy = false;
      return ans;
    }


    public static string CreatePlu(string key)
    {
      // Key layout, by the substrings below: 0-3 department code, 4-9 number, 10-17 Bl0Expiration,
      // 18-19 and 20-23 free fields 7 and 8, 24-53 the name.
      if (key.Length != 54) return "Invalid param length";

      // construct buffer
      string buf = "000207";          // 000 = picture, 207 = write
      buf += "0000";  // bloc805()
      buf += key.Substring(0, 4);   // bloc804(DshCode)
      buf += "00";    // bloc804(DshType) stryke for unprotected secret department
      buf += key.Substring(4, 6);   // bloc804(DshNumber)
      buf += "0000000000000";       // BlUnity + BlQuant + BlPrice + bloc807
      // The 30-character name is padded to a 100-character field.
      buf += key.Substring(24, 30).PadRight(100);     // bloc801(name)
      buf += key.Substring(10, 8);  // Bl0Expiration
      buf += "00000000";  // bloc801(UseBy)
      buf += "00";        // bloc801(Use1Group)
      buf += "00000000";  // bloc801(LinkPlu)
      buf += "0000";      // HostData
      buf += Api.Replicate("0", 16);   // FreeField0
      buf += Api.Replicate("0", 16);   // FreeField1
      buf += "0000";      // FreeField 5 to 6
      buf += key.Substring(18, 2);       // FreeField 7
      buf += key.Substring(20, 4);       // FreeField 8
      buf += Api.Replicate("0", 9);       // bloc809

      // In emulation the buffer is built but never sent, and IsBusy is left untouched.
      if (EmulMode) return "10020700000002000010000000000000000Torlevik T[ 1|15]";

      if (IsBusy) return "BUSY";
      IsBusy = true;
      TransL2.Tl2Result tl2 = TransL2.OpenPort();
      if (tl2.ErrorCode != 0)
      {
        IsBusy = false;
        return tl2.ErrorLib;
      }

      // do the job
      tl2 = TransL2.ExecString(buf);
      string ans;
      if (tl2.ErrorCode != 0) ans = tl2.ErrorLib;
      else ans = tl2.Message;

      TransL2.ClosePort();
      IsBusy = false;
      return ans;
    }



    /// <summary>
    /// read tickets in some scales
    /// </summary>
    /// <param name="key">
    /// 14 char : DepCode(4) + DepNumber(4) + Date(6)
    /// </param>
    /// <returns>
    /// NOTFOUND if this ticket is not in the scales
    /// otherwise one li element per line (typ/plu/q/prix) followed by the tot element
    /// </returns>
    public static string ReadTicket(string key)
    {
      if (key.Length != 14) return "Invalid param length";

      string dep = key.Substring(0, 4);
      string number = key.Substring(4, 4);
      string date = key.Substring(8, 6);

      if (EmulMode)
      {
        if (number == "5000") return "<li><typ>0</typ><plu>000301</plu><q>00000000285</q><prix>00000000684</prix></li><tot>00000000684</tot>";
        if (number == "5001") return "<li><typ>0</typ><plu>000302</plu><q>00000000275</q><prix>00000000674</prix></li><li><typ>0</typ><plu>000303</plu><q>00000000485</q><prix>00000001304</prix></li><tot>00000001978</tot>";
        if (number == "5003") return "<li><typ>0</typ><plu>000412</plu><q>00000000285</q><prix>00000000458</prix></li><li><typ>0</typ><plu>000412</plu><q>00000000026</q><prix>50000000042</prix></li><li><typ>0</typ><plu>000111</plu><q>00000000485</q><prix>00000001028</prix></li><tot>00000001912</tot>";
        if (number == "5004") return "<li><typ>2</typ><plu>006301</plu><q>00000000005</q><prix>00000000780</prix></li><li><typ>0</typ><plu>000101</plu><q>00000000485</q><prix>00000001137</prix></li><li><typ>2</typ><plu>000801</plu><q>00000000002</q><prix>00000000680</prix></li><tot>00000002597</tot>";
        return "NOTFOUND";
      }

      if (IsBusy) return "BUSY";
      IsBusy = true;
      TransL2.Tl2Result tl2 = TransL2.OpenPort();
      if (tl2.ErrorCode != 0)
      {
        IsBusy = false;
        return tl2.ErrorLib;
      }

      // do the job
      string buf = "0008000002dddd00nnnnjjmmaa0000".Replace("dddd", dep).Replace("nnnn", number).Replace("jjmmaa", date);
      string ans = "";
      int l = 0;
      while (true)
      {
        // The counter runs 000, 002, 004 and so on, since l grows by 2 each pass.
        tl2 = TransL2.ExecString(buf + l.ToString().PadLeft(3, '0'));
        if (tl2.ErrorCode != 0)
        {
          TransL2.ClosePort();
          IsBusy = false;
          return tl2.ErrorLib;
        }

        // Padding to 100 lets the fixed-position Substring calls below run on short answers
        // without throwing.
        tl2.Message = tl2.Message.PadRight(100);

        // Zeros across positions 47-74, the PLU, quantity and price fields read below, mean the
        // ticket is absent.
        if (tl2.Message.Substring(47, 28) == Api.Replicate("0", 28))
        {
          // ticket non trouvé dans la balance
          TransL2.ClosePort();
          IsBusy = false;
          return "NOTFOUND";
        }

        // Lines of type 00800 with 1 at position 44 add nothing and skip the pause, but still
        // advance the counter.
        if ((tl2.Message.Substring(1, 5) == "00800") && (tl2.Message.Length >= 45) && (tl2.Message.Substring(44, 1) == "1"))
        {
          // pas de "Bloc 801" répété
        }
        else if (tl2.Message.Substring(1, 5) == "00800")
        {
          ans += "<li>";
          ans += "<typ>" + tl2.Message.Substring(45, 1) + "</typ>";
          ans += "<plu>" + tl2.Message.Substring(47, 6) + "</plu>";
          ans += "<q>" + tl2.Message.Substring(53, 11) + "</q>";
          ans += "<prix>" + tl2.Message.Substring(64, 11) + "</prix>";
          ans += "</li>";
          Thread.Sleep(TimeOut);
        }
        else if (tl2.Message.Substring(1, 5) == "00801")
        {
          // A 00801 answer carries the total at positions 68-78 and ends the loop.
          ans += "<tot>" + tl2.Message.Substring(68, 11) + "</tot>";
          break;
        }
        else
        {
          TransL2.ClosePort();
          IsBusy = false;
          return "Unknown answer in bloc 800 !";
        }

        l += 2;
      }

      TransL2.ClosePort();
      IsBusy = false;
      return ans;
    }
  }
}
