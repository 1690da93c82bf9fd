/*
 * Reads one JSON item description from standard input, turns it into a CAS PLU record, sends it to
 * a scale over TCP and writes a single JSON status line to standard output. Main drives Send. Send
 * calls Build first, so bad input fails before any connection opens. Send then opens the
 * connection, polls until it is up, sends the record and waits for the receive callback to
 * complete a shared TaskCompletionSource. Timeouts are raised as TimeoutException, which Main
 * reports as "unconfirmed" rather than "failed".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Cas;
using Cas.CasIOLib;
using Cas.Scale;
using Cas.Scale.Data;
using Cas.Scale.Data.Structure;
using Newtonsoft.Json;

/// <summary>
/// Filled by JSON deserialization. Serial becomes the PLU type, and Barcode is used as both the PLU
/// number and the item code.
/// </summary>
public sealed class TransferInput
{
  public string Barcode;
  public string Description;
  public string Ip;
  public string Model;
  public int Serial;
  public int TcpPort;
  public int Department;
  public int UnitWeight;
  public int SellByDate;
  public int SellByTime;
  public int PackedDate;
  public decimal Price;
}

public static class Program
{
  public static Plu Build(TransferInput x)
  {
    if (x.Serial < 1 || x.Serial > 3) throw new Exception("Only PLU types 1, 2 and 3 can be sent.");
    uint code;
    // The digit-only check rejects signs and surrounding whitespace that uint.TryParse would
    // otherwise accept. Leading zeros still pass, so "00042" gives code 42.
    if (string.IsNullOrEmpty(x.Barcode) || !x.Barcode.All(c => c >= '0' && c <= '9') || !uint.TryParse(x.Barcode, out code) || code < 1 || code > 99999)
      throw new Exception("CAS PLU must be a numeric barcode between 1 and 99999.");
    string description = (x.Description ?? "").Trim();
    // The exception fallbacks make GetByteCount throw on characters that Windows-1252 cannot
    // represent instead of substituting them, and Main reports that as "failed".
    Encoding latin = Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
    if (description.Length == 0 || description.Any(char.IsControl) || latin.GetByteCount(description) > 40)
      throw new Exception("CAS description must contain 1 to 40 Windows-1252 bytes.");
    // The price is converted to whole cents. For example, 12.30 gives 1230, while 12.345 gives
    // 1234.5, which is not whole and is rejected.
    decimal cents = x.Price * 100m;
    if (cents < 0m || cents > 999999m || cents != decimal.Truncate(cents)) throw new Exception("CAS price must be between 0.00 and 9999.99 with at most two decimals.");
    if (x.Department < 1 || x.Department > 99 || x.UnitWeight < 0 || x.UnitWeight > 2) throw new Exception("Check the CAS department and unit weight.");
    if (x.SellByDate < 0 || x.SellByDate > 9999 || x.SellByTime < 0 || x.SellByTime > 99 || x.PackedDate < 0 || x.PackedDate > 999)
      throw new Exception("CAS date limits: Sell By Date 0–9999, Sell By Time 0–99, Packed Date 0–999.");
    return new Plu {
      nDepart = (ushort)x.Department, nPLU = code, nItemCode = code, nPLUType = (byte)x.Serial,
      strName1 = description, strName2 = "", strName3 = "", nUnitPrice = (uint)cents,
      nWeightUnit = (byte)x.UnitWeight, nSellDate = (uint)x.SellByDate,
      nSellTime = (ushort)x.SellByTime, nPackDate = (ushort)x.PackedDate
    };
  }

  public static async Task Send(TransferInput x, int timeout)
  {
    Plu plu = Build(x);
    int model;
    // The model number passed to Open is the text after "CL", so "CL5500" becomes 5500.
    if (!new[]{"CL3000","CL5500","CL7200","CL8000"}.Contains(x.Model) || !int.TryParse(x.Model.Substring(2), out model)) throw new Exception("Unsupported CAS model.");
    var completion = new TaskCompletionSource<int>();
    bool waiting = false;
    // Only replies from the same IP and port, with work type 1000 and carrying a Plu, count, and
    // only after waiting is set. A CommState of 1 whose echoed record has a zero department or PLU
    // is mapped to -10001, so it is not treated as success.
    DataReceiveDelegate handler = (RecvFrom source, IData data) => {
      var returned = data as SendData;
      if (waiting && source != null && source.Name == x.Ip && source.Port == x.TcpPort && source.WorkType == 1000 && returned != null && returned.arrData != null && returned.arrData.OfType<Plu>().Any()) {
        Plu confirmation = returned.arrData.OfType<Plu>().First();
        completion.TrySetResult(returned.CommState == 1 && (confirmation.nDepart == 0 || confirmation.nPLU == 0) ? -10001 : returned.CommState);
      }
      return 1;
    };
    var casScale = new Scales((int)Encoding.GetEncoding(1252).CodePage, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "CasConfig.ini"), handler, (source, data) => 1);
    try {
      casScale.SetPluFieldUseable(new List<int>{1,2,4,5,6,8,9,10,11,13,14,15,16,17,18,25,26,30,31,55,80,81,85,91,100});
      if (casScale.Open(model, "", x.Ip, x.TcpPort, timeout, 0, PROTOCOL_TYPE.PROTOCOL_TCP) != 1) throw new Exception("CAS could not start the connection. No item was sent.");
      Stopwatch connectionTimer = Stopwatch.StartNew();
      while (casScale.IsOpen(x.Ip, x.TcpPort) != 1) {
        if (connectionTimer.ElapsedMilliseconds >= timeout) throw new Exception("Connection timed out. No item was sent.");
        await Task.Delay(50);
      }
      var sendData = new SendData { WorkType = 1000, DataType = 1000, CurLanguage = (ushort)Encoding.GetEncoding(1252).CodePage };
      sendData.arrData.Add(plu);
      // Set just before sending so that earlier callbacks are ignored. The finally block clears it
      // again, so late replies after closing do nothing.
      waiting = true;
      int status = casScale.SendData(x.Ip, x.TcpPort, sendData);
      if (status < 1) throw new TimeoutException("Transmission was not confirmed. Check the PLU on the scale before retrying.");
      // Each wait phase gets the full timeout, so the total elapsed time can exceed it.
      if (await Task.WhenAny(completion.Task, Task.Delay(timeout)) != completion.Task) throw new TimeoutException("No CAS acknowledgment. Check the PLU on the scale before retrying.");
      if (await completion.Task != 1) throw new Exception("CAS rejected or did not confirm the item.");
    } finally {
      waiting = false;
      casScale.CloseAllOfScale();
    }
  }

  public static int Main()
  {
    try {
      string raw = Console.In.ReadToEnd();
      TransferInput input = JsonConvert.DeserializeObject<TransferInput>(raw);
      // The 8000 ms timeout is used for Open, the connection poll and the acknowledgment wait.
      Send(input, 8000).GetAwaiter().GetResult();
      Console.WriteLine(JsonConvert.SerializeObject(new { Status = "confirmed", Message = "Item reception acknowledged by CAS." }));
    } catch (Exception ex) {
      Console.WriteLine(JsonConvert.SerializeObject(new { Status = ex is TimeoutException ? "unconfirmed" : "failed", Message = ex.Message }));
    }
    // The exit code is 0 after both success and a caught failure, so callers must read the Status
    // field.
    return 0;
  }
}
