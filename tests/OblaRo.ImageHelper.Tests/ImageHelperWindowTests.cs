using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

/// <summary>Starts Xvfb for the windows when no display is set.</summary>
public sealed class Display : IDisposable
{
    private readonly Process xvfb;
    public Display()
    {
        // When DISPLAY is already set, no Xvfb is started and Dispose does nothing.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return;
        // -displayfd 1 makes Xvfb pick a free display number and write it to stdout, read here as
        // the first line.
        xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { UseShellExecute = false, RedirectStandardOutput = true });
        Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
    }
    public void Dispose() { if (xvfb != null) { xvfb.Kill(); xvfb.Dispose(); } }
}

/// <summary>
/// Opens each oblaro-image:// window as the protocol handler does and works it as its user would,
/// against a loopback listener answering P1's /v1/clipboard-image-native and /v1/bluetooth-pair-native
/// routes the way ClipboardImageTransfer and BluetoothPairingHandoff decide them.
/// </summary>
public sealed class ImageHelperWindowTests : IClassFixture<Display>, IDisposable
{
    private static readonly string Ticket = new string('a', 64);
    /// <summary>
    /// Static, so the single UI thread outlives each test instance and serves every test.
    /// </summary>
    private static Thread ui;
    private static readonly BlockingCollection<string> urls = new BlockingCollection<string>();
    private readonly HttpListener p1 = new HttpListener();
    /// <summary>
    /// Filled from the listener thread under a lock, in arrival order, which the Bluetooth test
    /// checks.
    /// </summary>
    private readonly List<(string Path, byte[] Body)> requests = new List<(string, byte[])>();
    /// <summary>
    /// Set by each test before Open, because the window's first request can come as soon as it
    /// opens.
    /// </summary>
    private Func<string, byte[], (int Status, object Json)> answer;
    private Form window;

    public ImageHelperWindowTests()
    {
        p1.Prefixes.Add("http://127.0.0.1:47831/v1/");
        p1.Start();
        new Thread(() =>
        {
            while (p1.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once p1 is closed, which ends this thread.
                try { context = p1.GetContext(); } catch { return; }
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                string path = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
                lock (requests) requests.Add((path, body.ToArray()));
                (int status, object json) = answer(path, body.ToArray());
                context.Response.StatusCode = status;
                // A null json from answer sends the status with an empty body.
                byte[] reply = json == null ? new byte[0] : Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(json));
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        // The form belongs to the UI thread, so it is closed through BeginInvoke; waiting for
        // IsDisposed keeps the next test's Open from finding this window in OpenForms.
        if (window != null && !window.IsDisposed) { window.BeginInvoke(new Action(window.Close)); Until(() => window.IsDisposed); }
        p1.Close();
    }

    [Fact]
    public void ExpiredPasteTicketDisablesPaste()
    {
        // A 404 on every call is how an expired ticket reaches the window.
        answer = (path, body) => (404, null);
        Open("oblaro-image://paste/" + Ticket);
        Until(() => Find<Label>("The request expired") != null);
        Assert.False(On(() => Find<Button>("Paste an image").Enabled));
        Assert.DoesNotContain(requests, r => r.Path.StartsWith("POST"));
    }

    [Theory]
    [InlineData(false, "review", 1168)]
    public void BluetoothTicketIsClaimedAndTheChosenDevicePairedAndReported(bool inReach, string state, int? error)
    {
        Environment.SetEnvironmentVariable("OBLARO_BLUETOOTH_DEVICES", "00:11:22:33:44:55=Receipt printer");
        // The claim names this computer, so the window accepts it; authorize and complete get an
        // empty 200.
        answer = (path, body) => path.EndsWith("/claim")
            ? (200, new { operation = "op-1", host = Environment.MachineName, scope = "org/store", stationId = 3 })
            : (200, (object)null);
        Open("oblaro-image://bluetooth/" + Ticket);
        Until(() => Find<Button>("Detect nearby BT").Enabled);
        On(() => Find<Button>("Detect nearby BT").PerformClick());
        Until(() => Find<ListBox>(null).Items.Count == 1);
        On(() => Find<ListBox>(null).SelectedIndex = 0);
        // Clearing the list after the selection makes the device vanish before pairing, so
        // PairAndVerify finds no match and throws error 1168.
        if (!inReach) Environment.SetEnvironmentVariable("OBLARO_BLUETOOTH_DEVICES", null);
        window.BeginInvoke(new Action(() => Find<Button>("Pair / Use selected").PerformClick()));
        // The first message box is answered in either case; out of reach, a second box follows.
        Answer(DialogResult.OK);
        if (!inReach) Answer(DialogResult.OK);
        Until(() => requests.Any(r => r.Path.EndsWith("/complete")));
        // Exactly three requests in order: claim, authorize with the chosen target, then complete.
        Assert.Equal(new[] { "POST /v1/bluetooth-pair-native/" + Ticket + "/claim", "POST /v1/bluetooth-pair-native/" + Ticket + "/authorize", "POST /v1/bluetooth-pair-native/" + Ticket + "/complete" }, requests.Select(r => r.Path));
        // Json(1) is the authorize body: its target is "BT:" plus the selected address, known
        // before pairing is tried.
        Assert.Equal("BT:00:11:22:33:44:55", Json(1)["target"]);
        Assert.Equal(state, Json(2)["state"]);
        Assert.Equal(inReach ? "BT:00:11:22:33:44:55" : null, Json(2)["target"]);
        // Out of reach, complete carries state review, no target and native error 1168.
        Assert.Equal(error, (int?)Json(2)["nativeErrorCode"]);
        if (inReach) Until(() => window.IsDisposed);
    }

    [Fact]
    public void BluetoothClaimForAnotherComputerIsRefused()
    {
        // The claim names another host, so the window stops after that single request.
        answer = (path, body) => (200, new { operation = "op-1", host = "OTHER-PC", scope = "org/store", stationId = 3 });
        Open("oblaro-image://bluetooth/" + Ticket);
        Until(() => Find<Label>("The local authorization is missing") != null);
        Assert.False(On(() => Find<Button>("Detect nearby BT").Enabled));
        Assert.Single(requests);
    }

    [Fact]
    public void BluetoothPairingThroughTheWindowIsRecordedByTheStartedP1()
    {
        // The real server binds port 47831 too, so the recording listener is closed first.
        p1.Close();
        using (StartedP1 started = new StartedP1())
        {
            // Station 3 matches the binding file StartedP1 wrote.
            string ticket = started.CreateBluetoothTicket(3);
            Environment.SetEnvironmentVariable("OBLARO_BLUETOOTH_DEVICES", "00:11:22:33:44:55=Receipt printer");
            Open("oblaro-image://bluetooth/" + ticket);
            Until(() => Find<Button>("Detect nearby BT").Enabled);
            On(() => Find<Button>("Detect nearby BT").PerformClick());
            Until(() => Find<ListBox>(null).Items.Count == 1);
            On(() => Find<ListBox>(null).SelectedIndex = 0);
            window.BeginInvoke(new Action(() => Find<Button>("Pair / Use selected").PerformClick()));
            Answer(DialogResult.OK);
            Until(() => window.IsDisposed);
            Dictionary<string, object> result = started.ReadBluetoothTicket(ticket);
            // After the window closes, the server holds the ticket as verified, with "BT:" plus
            // the paired address.
            Assert.Equal(("verified", "BT:00:11:22:33:44:55"), ((string)result["state"], (string)result["target"]));
        }
    }

    /// <summary>Runs the program's entry with the protocol URL on its own UI thread and waits for its window.</summary>
    private void Open(string url)
    {
        // The lock keeps two tests from each creating a UI thread.
        lock (urls) if (ui == null)
        {
            // One UI thread opens every window in turn, so only it talks to the X server.
            ui = new Thread(() => { foreach (string next in urls.GetConsumingEnumerable()) typeof(PasteWindow).Assembly.EntryPoint.Invoke(null, new object[] { new[] { next } }); }) { IsBackground = true };
            // Windows Forms needs an STA thread for its message loop and dialogs.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }
        urls.Add(url);
        // Waits for the handle as well, since Invoke on a form without one fails.
        Until(() => (window = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is PasteWindow || f is BluetoothPairWindow)) != null && window.IsHandleCreated);
    }

    /// <summary>
    /// Both overloads marshal onto the window's thread, the only thread that may touch its
    /// controls.
    /// </summary>
    private T On<T>(Func<T> action) { return (T)window.Invoke(action); }
    private void On(Action action) { window.Invoke(action); }

    private T Find<T>(string text) where T : Control
    {
        // Looks only at the window's direct children: a null text takes the first control of type
        // T, and otherwise the first whose text starts with the given words.
        return On(() => window.Controls.OfType<T>().FirstOrDefault(c => text == null || c.Text.StartsWith(text)));
    }

    /// <summary>Presses a button of the message box the window shows.</summary>
    private void Answer(DialogResult result)
    {
        Form box = null;
        // The box is any visible modal form other than the window; setting DialogResult on a modal
        // form closes it.
        Until(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible && f != window)) != null);
        box.Invoke(new Action(() => { box.DialogResult = result; }));
        Until(() => !box.Visible);
    }

    private Dictionary<string, object> Json(int request)
    {
        // The index counts requests in arrival order, so 1 is authorize and 2 is complete in the
        // Bluetooth flow.
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(requests[request].Body));
    }

    private static void Until(Func<bool> condition)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // Polls every 50 ms and fails the test once 15 seconds pass.
        while (!condition()) { Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), "Timed out waiting for the window."); Thread.Sleep(50); }
    }
}
