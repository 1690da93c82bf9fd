/*
 * Runs a one-shot Bluetooth pairing dialog tied to a ticket held by a local HTTP bridge. On first
 * show it claims the ticket, and only when the returned host matches this machine are detection
 * and pairing enabled. The operator scans for nearby devices, picks one and confirms, and the
 * window then authorizes that target with the bridge, pairs it natively and reports the outcome.
 * Every bridge call goes through Request, and the busy, claimed and finished flags decide which
 * controls are enabled. Once any outcome is reported, the ticket is treated as used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Native hand-pairing window for one exact local Bluetooth ticket.
///
/// The window claims the ticket at the loopback bridge, checks that it belongs to
/// this computer, and pairs only the device selected by the operator.
/// </summary>
internal sealed class BluetoothPairWindow : Form
{
    /// <summary>
    /// Base URL for every bridge call; the ticket is appended unencoded, and Request adds the
    /// action suffix.
    /// </summary>
    private readonly string endpoint;
    private readonly Label status = new Label();
    private readonly ListBox devices = new ListBox();
    private readonly Button detect = new Button();
    private readonly Button pair = new Button();
    private readonly Button cancel = new Button();
    /// <summary>
    /// True while a bridge call or Bluetooth operation is in progress; it blocks re-entry and
    /// closing.
    /// </summary>
    private bool busy;
    private bool claimed;
    /// <summary>
    /// Set after the first /complete attempt, whether it succeeded or failed, so that at most one
    /// outcome is reported.
    /// </summary>
    private bool finished;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();

    internal BluetoothPairWindow(string ticket)
    {
        endpoint = "http://127.0.0.1:47831/v1/bluetooth-pair-native/" + ticket;
        Text = "OblaRo - Local Bluetooth pairing";
        ClientSize = new Size(720, 420);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10);
        MaximizeBox = false;
        MinimizeBox = false;

        status.SetBounds(20, 18, 680, 100);
        status.Text = "Checking the authorized local request. Nothing is paired or printed automatically.";

        devices.SetBounds(20, 125, 680, 205);

        detect.Text = "Detect nearby BT";
        detect.SetBounds(20, 350, 175, 45);

        pair.Text = "Pair / Use selected";
        pair.SetBounds(210, 350, 200, 45);

        cancel.Text = "Cancel";
        cancel.SetBounds(540, 350, 160, 45);

        Controls.AddRange(new Control[] { status, devices, detect, pair, cancel });
        detect.Enabled = pair.Enabled = false;
        // Pair becomes enabled only after a successful claim, while idle, with a device selected.
        devices.SelectedIndexChanged += delegate { pair.Enabled = claimed && !busy && devices.SelectedItem != null; };
        detect.Click += async delegate { await Detect(); };
        pair.Click += async delegate { await PairSelected(); };
        // Before a claim, or after finishing, Complete returns at once and the window simply
        // closes.
        cancel.Click += async delegate { if (!busy) { await Complete("cancelled", null); Close(); } };
        // Refuses to close mid-operation so an in-flight request or pairing is not abandoned.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) { e.Cancel = true; } };
        // Claiming starts on Shown rather than in the constructor, so the window is visible and
        // status updates can be seen.
        Shown += async delegate { await Claim(); };
    }

    /// <summary>
    /// POSTs the JSON-serialized body to the endpoint plus path on a pool thread and parses the
    /// reply as a JSON object; an empty reply yields an empty dictionary. Error status codes
    /// surface as WebException from GetResponse.
    /// </summary>
    private Task<Dictionary<string, object>> Request(string path, object body)
    {
        return Task.Run(() =>
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint + path);
            // No proxy, so the loopback call goes straight to the bridge; redirects are not
            // followed.
            request.Proxy = null;
            request.AllowAutoRedirect = false;
            request.Timeout = 5000;
            request.ReadWriteTimeout = 5000;
            request.Method = "POST";
            request.ContentType = "application/json";
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream()) { stream.Write(bytes, 0, bytes.Length); }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string raw = reader.ReadToEnd();
                return raw.Length == 0
                    ? new Dictionary<string, object>()
                    : json.Deserialize<Dictionary<string, object>>(raw);
            }
        });
    }

    private async Task Claim()
    {
        SetBusy(true);
        try
        {
            Dictionary<string, object> result = await Request("/claim", new { });
            // A missing key throws KeyNotFoundException, which the catch below reports like any
            // other claim failure.
            string host = Convert.ToString(result["host"]);
            if (!string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The authorized request belongs to a different computer.");
            claimed = true;
            status.Text = "Computer: " + host + " | Store: " + result["scope"] + " | Station: " + result["stationId"] +
                "\r\nOperation: " + result["operation"] + "\r\nChoose one full address. Confirm any Windows PIN/comparison yourself. No printing or station save.";
        }
        catch (Exception)
        {
            // The claimed flag stays false here, so Detect and PairSelected return immediately and
            // their buttons stay disabled.
            status.Text = "The local authorization is missing, expired or already used. No pairing was attempted. Return to BackOffice and check the original request.";
        }
        finally { SetBusy(false); }
    }

    private async Task Detect()
    {
        if (!claimed || busy || finished) return;
        SetBusy(true);
        // The old list is cleared first, so a failed scan leaves no stale devices selectable.
        devices.Items.Clear();
        try
        {
            // Scanning runs off the UI thread so the window keeps repainting during discovery.
            List<NativeBluetoothPairing.Device> nearby = await Task.Run(delegate { return NativeBluetoothPairing.ReadNearby(); });
            foreach (NativeBluetoothPairing.Device device in nearby) devices.Items.Add(device);
            if (nearby.Count == 0) MessageBox.Show(this, "No nearby device was found. No pairing was attempted.", Text);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Bluetooth detection failed: " + ex.Message, Text);
        }
        finally { SetBusy(false); }
    }

    private async Task PairSelected()
    {
        NativeBluetoothPairing.Device device = devices.SelectedItem as NativeBluetoothPairing.Device;
        if (!claimed || busy || finished || device == null) return;
        DialogResult confirmed = MessageBox.Show(this,
            "Pair / use only this device?\r\n" + device + "\r\nNo print bytes or station settings will be sent.",
            Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        if (confirmed != DialogResult.OK) return;

        SetBusy(true);
        Exception pairingException = null;
        try
        {
            // The bridge must accept this specific target before pairing; if it rejects it,
            // PairAndVerify is never reached.
            await Request("/authorize", new { operation = "pairing", target = device.Target });
            // Runs on the UI thread with the window handle, which it receives as its first
            // argument.
            string paired = NativeBluetoothPairing.PairAndVerify(Handle, device.Address);
            await Complete("verified", paired);
        }
        catch (Exception ex) { pairingException = ex; }

        if (pairingException != null)
        {
            Win32Exception win32 = pairingException as Win32Exception;
            // Reports "review" with the Windows error code when the failure is a Win32Exception,
            // for example NativeErrorCode 5 gives nativeErrorCode = 5, otherwise null.
            await Complete("review", null, win32 == null ? (int?)null : win32.NativeErrorCode);
            MessageBox.Show(this, "Pairing was not fully confirmed. " + pairingException.Message +
                (win32 == null ? "" : " (Windows error " + win32.NativeErrorCode + ")") +
                "\r\nNothing was saved to STATION or printed; no automatic retry.", Text);
        }

        SetBusy(false);
        // Closing is deferred until after SetBusy(false), because the FormClosing handler would
        // cancel it while busy.
        if (pairingException == null && finished) Close();
    }

    private async Task Complete(string state, string target, int? nativeErrorCode = null)
    {
        // Without a claim, no ticket exists to report against; after finishing, a second report is
        // suppressed.
        if (!claimed || finished) return;
        try
        {
            await Request("/complete", new { state, target, nativeErrorCode });
            finished = true;
        }
        catch
        {
            MessageBox.Show(this, "The result could not be returned to BackOffice. Check the original operation and local paired-device state before another attempt. Nothing will be retried.", Text);
            // Marked finished even on failure so no retry is made; the operator must check the
            // state manually.
            finished = true;
        }
    }

    /// <summary>
    /// Recomputes all control states from the flags. For example, claimed=true, busy=false,
    /// finished=false and no selection enables Detect but not Pair.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        detect.Enabled = claimed && !busy && !finished;
        pair.Enabled = claimed && !busy && !finished && devices.SelectedItem != null;
        cancel.Enabled = !busy;
        devices.Enabled = !busy && !finished;
    }
}
