// Stand-in for the CAS scale SDK, which is the scale maker's and can't be had. It holds only what
// 001's bridge calls. Open connects over TCP to the scale's address and port; SendData writes the
// PLU as one line "WorkType,Department,PLU,UnitPrice,Name1"; each line the scale answers,
// "WorkType,CommState,Department,PLU", comes back through the receive handler as a SendData holding
// that PLU.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Cas.CasIOLib;
using Cas.Scale.Data;
using Cas.Scale.Data.Structure;

namespace Cas.CasIOLib
{
  public enum PROTOCOL_TYPE { PROTOCOL_TCP }

  public sealed class RecvFrom
  {
    public string Name;
    public int Port;
    public int WorkType;
  }

  public delegate int DataReceiveDelegate(RecvFrom source, IData data);
}

namespace Cas.Scale.Data
{
  public interface IData { }

  public sealed class SendData : IData
  {
    public int WorkType;
    public int DataType;
    public ushort CurLanguage;
    public int CommState;
    public List<IData> arrData = new List<IData>();
  }
}

namespace Cas.Scale.Data.Structure
{
  public sealed class Plu : IData
  {
    public ushort nDepart;
    public uint nPLU;
    public uint nItemCode;
    public byte nPLUType;
    public string strName1;
    public string strName2;
    public string strName3;
    public uint nUnitPrice;
    public byte nWeightUnit;
    public uint nSellDate;
    public ushort nSellTime;
    public ushort nPackDate;
  }
}

namespace Cas.Scale
{
  public sealed class Scales
  {
    private readonly Encoding _encoding;
    private readonly DataReceiveDelegate _received;
    private readonly DataReceiveDelegate _sent;
    private readonly Dictionary<string, TcpClient> _open = new Dictionary<string, TcpClient>();

    public Scales(int codePage, string configPath, DataReceiveDelegate received, DataReceiveDelegate sent)
    {
      // Like the SDK, it does not start without its settings file; the stand-in needs none of them.
      File.ReadAllLines(configPath);
      _encoding = Encoding.GetEncoding(codePage);
      _received = received;
      _sent = sent;
    }

    // The stand-in's line carries a fixed set of PLU fields, so the list changes nothing.
    public void SetPluFieldUseable(List<int> fields) { }

    public int Open(int model, string name, string ip, int port, int timeout, int option, PROTOCOL_TYPE protocol)
    {
      var client = new TcpClient { SendTimeout = timeout };
      lock (_open) _open[ip + ":" + port] = client;
      client.ConnectAsync(ip, port).ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) Task.Run(() => Receive(client, ip, port)); });
      return 1;
    }

    public int IsOpen(string ip, int port)
    {
      TcpClient client;
      lock (_open) return _open.TryGetValue(ip + ":" + port, out client) && client.Connected ? 1 : 0;
    }

    public int SendData(string ip, int port, SendData data)
    {
      TcpClient client;
      lock (_open) if (!_open.TryGetValue(ip + ":" + port, out client) || !client.Connected) return 0;
      var text = new StringBuilder();
      foreach (var plu in data.arrData.OfType<Plu>())
        text.Append(data.WorkType + "," + plu.nDepart + "," + plu.nPLU + "," + plu.nUnitPrice + "," + plu.strName1 + "\n");
      try {
        byte[] bytes = _encoding.GetBytes(text.ToString());
        client.GetStream().Write(bytes, 0, bytes.Length);
        return _sent(new RecvFrom { Name = ip, Port = port, WorkType = data.WorkType }, data);
      } catch (IOException) {
        return -1;
      }
    }

    public void CloseAllOfScale()
    {
      lock (_open) {
        foreach (var client in _open.Values) client.Close();
        _open.Clear();
      }
    }

    private void Receive(TcpClient client, string ip, int port)
    {
      try {
        var reader = new StreamReader(client.GetStream(), _encoding);
        string line;
        while ((line = reader.ReadLine()) != null) {
          string[] reply = line.Split(',');
          var data = new SendData { WorkType = int.Parse(reply[0]), CommState = int.Parse(reply[1]) };
          data.arrData.Add(new Plu { nDepart = ushort.Parse(reply[2]), nPLU = uint.Parse(reply[3]) });
          _received(new RecvFrom { Name = ip, Port = port, WorkType = data.WorkType }, data);
        }
      } catch (Exception) {
        // The connection was closed by CloseAllOfScale or by the scale.
      }
    }
  }
}
