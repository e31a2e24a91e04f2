/*
 * Wraps exported functions of TL2B32.DLL and turns each integer status into a Tl2Result holding
 * the code, a readable text and any answer. There are two ways to reach the scales. AutoCall does
 * one whole exchange through an input and an output file named on a command line. OpenPort,
 * ExecString and ClosePort keep the link open across several exchanges and are called in that
 * order. Every wrapper starts its result with empty strings, so callers can read ErrorLib and
 * Message without null checks.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;

using TorlevikApi;


namespace LorveRex
{
  public static class TransL2
  {
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct Tl2Result
    {
      public int ErrorCode;     // 0 = no error, >0 : not TL2, <0 : TL2 specific
      public string ErrorLib;    // error library text
      public string Message;    // text returned by the scale
    }




    /// <summary>
    /// Takes one command-line style string that names the input and output files.
    /// </summary>
    [DllImport("TL2B32.DLL", EntryPoint = "TRANSL2")]
    private static extern int transl2(string s);

    /// <summary>
    /// Lancement dialogue avec toutes les balances Mettler TL2
    /// </summary>
    /// <param name="command">TL2 command written to the input file</param>
    /// <returns>0=ok, &lt;0 = TL2 error, &gt;0 = other error</returns>
    public static Tl2Result AutoCall(string command)
    {
      // write command in IN.TMP
      Tl2Result tl2;
      // The struct is a local, so every field must be assigned before it is returned; ErrorCode is
      // set in both branches below.
      tl2.ErrorLib = "";
      tl2.Message = "";

      // Both names come from Api.Ident() in a fixed cache folder; the output name swaps _in.tmp
      // for _out.tmp.
      string InTMP = @"c:\foxcache\" + Api.Ident() + @"_in.tmp";
      string OutTMP = InTMP.Replace("_in.tmp", "_out.tmp");
      Api.StrToFile(command, InTMP);

      try
      {
        // A missing DLL or entry point throws here instead of returning a code; it is reported as
        // -999, with the exception text in Message.
        tl2.ErrorCode = transl2("-i " + InTMP + " -o " + OutTMP + " -e");
      }
      catch (Exception ex)
      {
        tl2.ErrorCode = -999;
        tl2.Message = "Exception : " + ex.Message;
      }


      // The output file is read only on success. -999 keeps its Message and an empty ErrorLib, and
      // unlisted codes get generic text, e.g. 205 gives Unknown error #205.
      if (tl2.ErrorCode == 0) tl2.Message = Api.FileToStr(OutTMP);
      else if (tl2.ErrorCode == -1) tl2.ErrorLib = "Device already opened";
      else if (tl2.ErrorCode == -2) tl2.ErrorLib = "Device not installed";
      else if (tl2.ErrorCode == -3) tl2.ErrorLib = "Not enough memory";
      else if (tl2.ErrorCode == -5) tl2.ErrorLib = "Wrong parameters";
      else if (tl2.ErrorCode == -4) tl2.ErrorLib = "Device not opened";
      else if (tl2.ErrorCode == -19) tl2.ErrorLib = "Wrong handle";
      else if (tl2.ErrorCode == -27) tl2.ErrorLib = "Error WinApi";
      else if (tl2.ErrorCode == -28) tl2.ErrorLib = "Opening failed";
      else if (tl2.ErrorCode == -30) tl2.ErrorLib = "No thread available";
      else if (tl2.ErrorCode == 201) tl2.ErrorLib = "Send NAK to scale";
      else if (tl2.ErrorCode == 202) tl2.ErrorLib = "Timeout";
      else if (tl2.ErrorCode == 216) tl2.ErrorLib = "Received unexpected STX";
      else if (tl2.ErrorCode == 206) tl2.ErrorLib = "Timeout";
      else if (tl2.ErrorCode == 207) tl2.ErrorLib = "Received wrong answer";
      else if (tl2.ErrorCode == 210) tl2.ErrorLib = "Received NAK";
      else if (tl2.ErrorCode != -999) tl2.ErrorLib = "Unknown error #" + tl2.ErrorCode;

      // delete files and return
      try { File.Delete(InTMP); }
      catch { }
      // Cleanup errors are swallowed so the result still returns; after a failed call the output
      // file may not exist.
      try { if (File.Exists(OutTMP)) File.Delete(OutTMP); }
      catch { }
      return tl2;
    }




    [DllImport("TL2B32.DLL", EntryPoint = "openport")]
    private static extern int openport();

    /// <summary>
    /// Ouvre la liaison avec tous les ports series
    /// </summary>
    /// <returns>0 = ok, &lt;0=TL2 error, &gt;0=other error</returns>
    public static Tl2Result OpenPort()
    {
      Tl2Result tl2;
      tl2.ErrorLib = "";
      tl2.Message = "";

      tl2.ErrorCode = openport();
      // TorlevikTL2 returns ErrorLib as its answer, so the prefix tells clients which step failed,
      // e.g. -2 gives OpenPort : Device not installed.
      if (tl2.ErrorCode == 0) tl2.ErrorLib = "";
      else if (tl2.ErrorCode == -1) tl2.ErrorLib = "OpenPort : Device already opened";
      else if (tl2.ErrorCode == -2) tl2.ErrorLib = "OpenPort : Device not installed";
      else if (tl2.ErrorCode == -3) tl2.ErrorLib = "OpenPort : Not enough memory";
      else if (tl2.ErrorCode == -5) tl2.ErrorLib = "OpenPort : Wrong parameters";
      else if (tl2.ErrorCode == -27) tl2.ErrorLib = "OpenPort : Error WinApi";
      else if (tl2.ErrorCode == -28) tl2.ErrorLib = "OpenPort : Opening failed";
      else if (tl2.ErrorCode == -30) tl2.ErrorLib = "OpenPort : No thread available";
      else tl2.ErrorLib = "OpenPort : Unknown error #" + tl2.ErrorCode;
      return tl2;
    }




    [DllImport("TL2B32.DLL", EntryPoint = "closeport")]
    private static extern int closeport();

    /// <summary>
    /// Ferme la liaison avec tous les ports series
    /// </summary>
    /// <returns>0 = ok, &lt;0=TL2 error, &gt;0=other error</returns>
    public static Tl2Result ClosePort()
    {
      Tl2Result tl2;
      tl2.ErrorLib = "";
      tl2.Message = "";

      // TorlevikTL2 ignores this result, so a failed close is not reported to clients.
      tl2.ErrorCode = closeport();
      if (tl2.ErrorCode == 0) tl2.ErrorLib = "";
      else if (tl2.ErrorCode == -4) tl2.ErrorLib = "ClosePort : Device not opened";
      else if (tl2.ErrorCode == -5) tl2.ErrorLib = "ClosePort : Wrong parameters";
      else if (tl2.ErrorCode == -19) tl2.ErrorLib = "ClosePort : Wrong handle";
      else if (tl2.ErrorCode == -27) tl2.ErrorLib = "ClosePort : Error WinApi";
      else if (tl2.ErrorCode == -28) tl2.ErrorLib = "ClosePort : Closing failed";
      else if (tl2.ErrorCode == -30) tl2.ErrorLib = "ClosePort : No thread available";
      else tl2.ErrorLib = "ClosePort : Unknown error #" + tl2.ErrorCode;
      return tl2;
    }


    [DllImport("TL2B32.DLL", EntryPoint = "transmitstring")]
    private static extern int transmitstring(string s);

    /// <summary>
    /// The DLL writes the answer into the caller's buffer, so the StringBuilder is given its room
    /// before each call.
    /// </summary>
    [DllImport("TL2B32.DLL", EntryPoint = "receivestring")]
    private static extern int receivestring(StringBuilder s);

    
    
    
    /// <summary>
    /// Sends TL2 blocks to the device and returns the answer
    /// </summary>
    /// <param name="s">TL2blocks to transfer to the device</param>
    /// <returns>
    /// ErrorCode :
    /// 0 : all is correct
    /// 201 : send NAK to scale
    /// 202 : timeout
    /// 206 : timeout on receiving answer
    /// 207 : received answer is wrong
    /// 210 : answer is NAK
    /// 216 : Received unexpected STX
    /// Message : the TL2 block returned by the device
    /// </returns>
    public static Tl2Result ExecString(string s)
    {
      Tl2Result tl2;
      tl2.ErrorLib = "";
      tl2.Message = "";

      // send message to scale
      tl2.ErrorCode = transmitstring(s);
      if (tl2.ErrorCode == 0) tl2.ErrorLib = "";
      else if (tl2.ErrorCode == 206) tl2.ErrorLib = "TransmitString : Timeout";
      else if (tl2.ErrorCode == 207) tl2.ErrorLib = "TransmitString : Received wrong answer";
      else if (tl2.ErrorCode == 210) tl2.ErrorLib = "TransmitString : Received NAK";
      else tl2.ErrorLib = "TransmitString : Unknown error #" + tl2.ErrorCode;

      // Receiving starts only after a clean send; a send error returns with an empty Message.
      if (tl2.ErrorCode != 0) return tl2;

      // gets the answer and return it
      while (true)
      {
        // A fresh buffer of 1024 spaces each pass gives the native call room for one block.
        StringBuilder block = new StringBuilder(Api.Space(1024));
        tl2.ErrorCode = receivestring(block);
        if (tl2.ErrorCode == 0)
        {
          // received an answer : keep reading while it starts with "3" or is empty
          tl2.Message += Api.Iif(tl2.Message != "", "\r", "") + block.ToString();
          // Blocks are joined with carriage returns, e.g. 3aa then 1bb give 3aa\r1bb.
          if ((block.ToString().Length > 0) && (block.ToString().Substring(0, 1) != "3")) break;
        }
        
        else
        {
          // A receive error ends the loop with earlier blocks still in Message, but since
          // ErrorCode is no longer 0, TorlevikTL2 returns only ErrorLib.
          if (tl2.ErrorCode == 201) tl2.ErrorLib = "ReceiveString : Send NAK to scale";
          else if (tl2.ErrorCode == 202) tl2.ErrorLib = "ReceiveString : Timeout";
          else if (tl2.ErrorCode == 216) tl2.ErrorLib = "ReceiveString : Received unexpected STX";
          else tl2.ErrorLib = "ReceiveString : Unknown error #" + tl2.ErrorCode;
          break;
        }
      }

      // return value
      return tl2;
    }
  }
}
