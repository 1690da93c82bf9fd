using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Program {
    [STAThread]
    private static void Main(string[] args) {
        Application.EnableVisualStyles();
        // Any other argument count, including none, exits without showing a window.
        if (args.Length != 1) return;
        // The \A and \z anchors make the whole argument match, so extra leading or trailing text
        // is rejected; only lowercase hex is accepted, and the trailing slash is optional.
        Match bluetooth = Regex.Match(args[0], @"\Aoblaro-image://bluetooth/([a-f0-9]{64})/?\z", RegexOptions.CultureInvariant);
        if (bluetooth.Success) { Application.Run(new BluetoothPairWindow(bluetooth.Groups[1].Value)); return; }
        // Group 2 is empty when there is no theme query, so dark is the default; only theme=light
        // picks the light colours.
        Match match = Regex.Match(args[0], @"\Aoblaro-image://paste/([a-f0-9]{64})/?(?:\?theme=(dark|light))?\z", RegexOptions.CultureInvariant);
        if (!match.Success) return;
        Application.Run(new PasteWindow(match.Groups[1].Value, match.Groups[2].Value != "light"));
    }
}

/// <summary>
/// Proxy is null, so requests to the loopback address go out directly. The five-second connect and
/// read/write timeouts and disabled redirects make a slow or redirecting endpoint fail with an
/// exception instead of blocking the UI thread.
/// </summary>
internal sealed class LocalClient : WebClient {
    public LocalClient() { Proxy = null; }
    protected override WebRequest GetWebRequest(Uri address) {
        HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(address);
        request.Timeout = 5000;
        request.ReadWriteTimeout = 5000;
        request.AllowAutoRedirect = false;
        return request;
    }
}

internal sealed class PasteWindow : Form {
    private readonly string endpoint;
    private readonly Label status;
    private readonly Button paste;
    private readonly Button confirm;
    private readonly PictureBox preview;
    /// <summary>
    /// PNG bytes of the last accepted clipboard image; null whenever nothing is ready to send,
    /// which keeps Confirm disabled.
    /// </summary>
    private byte[] pendingImage;
    private readonly System.Windows.Forms.Timer timer;
    /// <summary>
    /// Set at construction, so the two-minute lifetime counts from window creation, not from the
    /// last user action.
    /// </summary>
    private readonly DateTime expires = DateTime.UtcNow.AddMinutes(2);

    public PasteWindow(string ticket, bool dark) {
        endpoint = "http://127.0.0.1:47831/v1/clipboard-image-native/" + ticket;
        Text = "OblaRo · Confirm image";
        ClientSize = new Size(560, 560);
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        FormBorderStyle = FormBorderStyle.None;
        DoubleBuffered = true;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = new Font("Segoe UI", 11);
        BackColor = Color.FromArgb(18, 31, 49);
        ForeColor = Color.White;
        Label title = new Label { Text = "Confirm image", Font = new Font("Segoe UI", 17, FontStyle.Bold), ForeColor = Color.FromArgb(232, 242, 255) };
        title.SetBounds(24, 20, 420, 38);
        Label subtitle = new Label { Text = "OBLARO  ·  IMAGE PREVIEW", Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Color.FromArgb(149, 187, 234) };
        subtitle.SetBounds(25, 60, 440, 24);
        // Both drag lambdas capture this value: the mouse-down point inside the title. The form
        // moves by the drag delta, so pressing at (10,5) and moving to (30,8) shifts it 20 right
        // and 3 down.
        Point dragStart = Point.Empty;
        title.MouseDown += (sender, e) => { if (e.Button == MouseButtons.Left) dragStart = e.Location; };
        title.MouseMove += (sender, e) => { if (e.Button == MouseButtons.Left) Location = new Point(Left + e.X - dragStart.X, Top + e.Y - dragStart.Y); };
        Button close = new Button { Text = "×", AccessibleName = "Close", Font = new Font("Segoe UI", 16), ForeColor = Color.FromArgb(196, 216, 244), BackColor = Color.FromArgb(34, 52, 75), FlatStyle = FlatStyle.Flat };
        close.SetBounds(490, 18, 46, 46);
        close.Click += (sender, e) => Close();
        close.FlatAppearance.BorderSize = 0;
        status = new Label();
        status.SetBounds(24, 100, 512, 62);
        status.ForeColor = Color.FromArgb(194, 211, 233);
        status.Text = "Press Paste an image to preview the clipboard image. Nothing is sent until you confirm it.";
        preview = new PictureBox();
        preview.SetBounds(24, 174, 512, 292);
        preview.SizeMode = PictureBoxSizeMode.Zoom;
        preview.BackColor = Color.FromArgb(25, 43, 65);
        preview.BorderStyle = BorderStyle.None;
        paste = new Button();
        paste.SetBounds(24, 488, 156, 48);
        paste.Text = "Paste an image";
        paste.ForeColor = Color.White;
        paste.BackColor = Color.FromArgb(32, 82, 220);
        paste.FlatStyle = FlatStyle.Flat;
        paste.Click += (sender, e) => PreviewPicture();
        confirm = new Button();
        confirm.SetBounds(190, 488, 190, 48);
        confirm.Text = "Confirm and send";
        confirm.ForeColor = Color.White;
        confirm.BackColor = Color.FromArgb(24, 68, 232);
        confirm.FlatStyle = FlatStyle.Flat;
        confirm.Enabled = false;
        confirm.Click += (sender, e) => SendPicture();
        Button cancel = new Button { Text = "Cancel", ForeColor = Color.White, BackColor = Color.FromArgb(38, 56, 77), FlatStyle = FlatStyle.Flat };
        cancel.SetBounds(390, 488, 146, 48);
        cancel.Click += (sender, e) => Close();
        Controls.AddRange(new Control[] { title, subtitle, close, status, preview, paste, confirm, cancel });
        // The light theme overrides the dark defaults set above; confirm keeps its blue in both
        // themes.
        if (!dark) {
            BackColor = Color.FromArgb(248, 250, 252); ForeColor = Color.FromArgb(15, 23, 42);
            title.ForeColor = ForeColor; subtitle.ForeColor = Color.FromArgb(37, 99, 235);
            status.ForeColor = Color.FromArgb(71, 85, 105);
            preview.BackColor = Color.FromArgb(234, 241, 250);
            close.BackColor = Color.FromArgb(226, 232, 240); close.ForeColor = Color.FromArgb(51, 65, 85);
            cancel.BackColor = Color.FromArgb(226, 232, 240); cancel.ForeColor = Color.FromArgb(51, 65, 85);
            paste.BackColor = Color.FromArgb(219, 234, 254); paste.ForeColor = Color.FromArgb(29, 78, 216);
        }
        // Round reads each control's current size, so it must run after SetBounds; a later resize
        // would leave the old clip region.
        Round(this, 24); Round(preview, 16); Round(close, 12);
        foreach (Button button in new[] { paste, confirm, cancel }) {
            button.FlatAppearance.BorderSize = 0; button.Cursor = Cursors.Hand; button.Font = new Font("Segoe UI", 10, FontStyle.Bold); Round(button, 12);
        }
        CancelButton = cancel;
        Shown += (sender, e) => {
            // This GET also checks that the endpoint is alive. Any failure, such as a refused
            // connection, a timeout or a non-success status, disables Paste, while Cancel and the
            // expiry timer still work.
            try { using (LocalClient unlock = new LocalClient()) { unlock.DownloadData(endpoint); } }
            catch { status.Text = "The request expired or OblaRo is not running on this computer."; paste.Enabled = false; }
        };
        timer = new System.Windows.Forms.Timer { Interval = 1000 };
        // The check runs once per second, so the window can close up to about a second after
        // expiry.
        timer.Tick += (sender, e) => { if (DateTime.UtcNow >= expires) Close(); };
        timer.Start();
        // ClearPreview disposes the bitmap copy that PreviewPicture created.
        FormClosed += (sender, e) => { timer.Dispose(); ClearPreview(); };
    }

    /// <summary>
    /// Clips a control to a rounded rectangle by joining four quarter-circle arcs at its corners.
    /// For example, radius 12 on a 156×48 button uses 24-pixel arcs at x 0 and 132, y 0 and 24. The
    /// old Region is disposed only after the new one is assigned.
    /// </summary>
    private static void Round(Control control, int radius) {
        using (GraphicsPath path = new GraphicsPath()) {
            int diameter = radius * 2, width = control.Width, height = control.Height;
            path.AddArc(0, 0, diameter, diameter, 180, 90);
            path.AddArc(width - diameter, 0, diameter, diameter, 270, 90);
            path.AddArc(width - diameter, height - diameter, diameter, diameter, 0, 90);
            path.AddArc(0, height - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            Region old = control.Region; control.Region = new Region(path); if (old != null) old.Dispose();
        }
    }

    private void ClearPreview() {
        pendingImage = null;
        confirm.Enabled = false;
        // The image is detached from the PictureBox before it is disposed, so the control never
        // paints a disposed image.
        Image oldImage = preview.Image;
        preview.Image = null;
        if (oldImage != null) oldImage.Dispose();
    }

    private void PreviewPicture() {
        // Paste stays disabled for the whole attempt; the finally block re-enables it on every
        // path, including the early return.
        paste.Enabled = false;
        ClearPreview();
        try {
            using (LocalClient unlock = new LocalClient()) {
                // The GET runs before the clipboard is read, so an expired request throws here and
                // the user sees the generic error message.
                unlock.DownloadData(endpoint);
                if (!Clipboard.ContainsImage()) {
                    status.Text = "No image in the clipboard. Use Copy image, then press Paste an image again.";
                    return;
                }
                using (Image source = Clipboard.GetImage()) using (MemoryStream stream = new MemoryStream()) {
                    if (source == null) throw new InvalidOperationException("No image is available.");
                    // The pixel count is computed as a long so large dimensions cannot overflow
                    // int. 6000×4000 is exactly 24,000,000 and passes; 6001×4000 fails.
                    if ((long)source.Width * source.Height > 24000000) throw new InvalidOperationException("The image is too large (24 megapixels maximum).");
                    source.Save(stream, ImageFormat.Png);
                    // The limit applies to the encoded PNG (5 × 1024 × 1024 bytes), not the raw
                    // bitmap, so it can only be checked after saving.
                    if (stream.Length > 5242880) throw new InvalidOperationException("The image exceeds 5 MB. Use a smaller image.");
                    // A copy is shown because source is disposed at the end of the using block.
                    preview.Image = new Bitmap(source);
                    pendingImage = stream.ToArray();
                    confirm.Enabled = true;
                    status.Text = "Review the image (" + source.Width + " × " + source.Height + "). Press Confirm and send to use it, or Paste an image to replace it.";
                }
            }
        } catch (Exception ex) {
            ClearPreview();
            // Only the checks above throw InvalidOperationException, so their messages are shown
            // as they are; other exceptions, such as network or clipboard failures, get a generic
            // message.
            status.Text = ex is InvalidOperationException ? ex.Message : "Could not prepare the image. Check the clipboard and make sure the request is still open in OblaRo.";
        } finally { paste.Enabled = true; }
    }

    private void SendPicture() {
        // Guards against a click when no image is pending.
        if (pendingImage == null) return;
        confirm.Enabled = false; paste.Enabled = false;
        status.Text = "Sending the confirmed image to OblaRo…";
        try {
            // The GET comes first on the same client. Content-Type is set after it, so only the
            // POST carries the header.
            using (LocalClient unlock = new LocalClient()) { unlock.DownloadData(endpoint); unlock.Headers[HttpRequestHeader.ContentType] = "image/png"; unlock.UploadData(endpoint, "POST", pendingImage); }
            // The window closes only after a successful upload, and the finally block then skips
            // the disposed form. On failure the window stays open with pendingImage kept, so
            // Confirm is re-enabled for a retry.
            Close();
        } catch { status.Text = "Could not deliver the image. The request may have expired. Cancel and request it again from OblaRo."; }
        finally { if (!IsDisposed) { paste.Enabled = true; confirm.Enabled = pendingImage != null; } }
    }
}
