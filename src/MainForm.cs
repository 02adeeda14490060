/*
 * Hosts the web app in a WebView2 control that fills the window. The constructor restores window
 * geometry from a JSON settings file and a device id from a text file, both under Program.AppDir,
 * then runs InitWeb on Load, and closing the window writes the geometry back. InitWeb builds a
 * private browser profile and keeps navigation and permissions to the app's own hosts. A failed
 * load shows an inline offline page, and the retry timer later swaps in StartUrl again. The page
 * can post a message to reset the device id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Syrilio;

/// <summary>
/// Fenêtre native qui embarque l'application web Syrilio (WebView2 / Edge Chromium).
/// </summary>
public class MainForm : Form
{
    /// <summary>
    /// Program passes this title to FindWindow to reach the running instance, so the two must stay
    /// identical.
    /// </summary>
    public const string WindowTitle = "Syrilio";
    /// <summary>
    /// Used only when the settings have no "url" entry.
    /// </summary>
    private const string BaseUrl = "https://portal.example/studio/app";

    private readonly WebView2 web = new WebView2();
    /// <summary>
    /// One-shot timer: Tick stops it, and only a failed navigation starts it again. The 8 seconds
    /// is also written in the offline page text.
    /// </summary>
    private readonly System.Windows.Forms.Timer retryTimer = new System.Windows.Forms.Timer { Interval = 8000 };
    private readonly System.Web.Script.Serialization.JavaScriptSerializer json = new System.Web.Script.Serialization.JavaScriptSerializer();
    /// <summary>
    /// Filled by LoadSettings in the constructor. Get and GetInt read it without a null check, so
    /// nothing may use them before that.
    /// </summary>
    private Dictionary<string, object> settings;

    private string SettingsPath => Path.Combine(Program.AppDir, "reglages.json");
    private string DevicePath => Path.Combine(Program.AppDir, "appareil.txt");
    private string device;
    /// <summary>
    /// Rebuilt on every read, so a new device id from a reset shows up on the next navigation.
    /// Example: device "PC-ab" and version 1.2.3 give "...?device=PC-ab&amp;exe=1&amp;v=1.2.3".
    /// Uri.EscapeDataString throws on null, so device must be assigned first.
    /// </summary>
    private string StartUrl => (Get("url") ?? BaseUrl) + "?device=" + Uri.EscapeDataString(device) + "&exe=1&v=" + Updater.Current();

    public MainForm()
    {
        Text = WindowTitle;
        // Icône de la fenêtre ET de la barre des tâches : celle de l'exécutable
        // (intégrée à la compilation).
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackColor = Color.FromArgb(0xF4, 0xF3, 0xEF);
        MinimumSize = new Size(900, 620);
        // Manual placement keeps the Bounds set in LoadSettings instead of letting Windows choose
        // a position.
        StartPosition = FormStartPosition.Manual;
        LoadSettings();
        device = LoadDevice(false);
        web.Dock = DockStyle.Fill;
        web.DefaultBackgroundColor = Color.FromArgb(0xF4, 0xF3, 0xEF);
        Controls.Add(web);

        // Makes exactly one retry per failure. CoreWebView2 is still null if initialisation
        // failed, and any error is swallowed.
        retryTimer.Tick += (s, e) => { retryTimer.Stop(); try { web.CoreWebView2?.Navigate(StartUrl); } catch { } };
        // InitWeb catches its own errors, so this async handler does not let exceptions escape.
        Load += async (s, e) => await InitWeb();
        FormClosing += (s, e) => SaveSettings();
    }

    // ---------------------------------------------------------------------
    // Identité de l'appareil
    // ---------------------------------------------------------------------
    private string LoadDevice(bool renew)
    {
        // Keeps the stored id unless renew is set or the trimmed text is shorter than 16
        // characters. Otherwise it writes "PC-" plus the 32 hex digits of a new Guid. If the file
        // cannot be read or written, it returns "PC-" plus the machine name without saving it, so
        // the next start tries the file again.
        try
        {
            if (!renew && File.Exists(DevicePath))
            {
                var d = File.ReadAllText(DevicePath).Trim();
                if (d.Length >= 16) return d;
            }
            var nouveau = "PC-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(DevicePath, nouveau);
            return nouveau;
        }
        catch (Exception ex)
        {
            Program.Log("appareil: " + ex.Message);
            return "PC-" + Environment.MachineName;
        }
    }

    // ---------------------------------------------------------------------
    // Réglages locaux (géométrie de fenêtre, etc.)
    // ---------------------------------------------------------------------
    private void LoadSettings()
    {
        // A missing file or bad JSON leaves an empty dictionary, so every value falls back to its
        // default.
        try { settings = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsPath)); }
        catch { settings = new Dictionary<string, object>(); }

        // Default size is at most 1400x900 and 40 px smaller than the primary working area,
        // centred on it. Example: a 1920x1040 area at 0,0 gives w=1400, h=900, x=260, y=70.
        var ecran = Screen.PrimaryScreen.WorkingArea;
        var w = GetInt("w", Math.Min(1400, ecran.Width - 40));
        var h = GetInt("h", Math.Min(900, ecran.Height - 40));
        var x = GetInt("x", ecran.Left + (ecran.Width - w) / 2);
        var y = GetInt("y", ecran.Top + (ecran.Height - h) / 2);
        var r = new Rectangle(x, y, w, h);
        // If the saved rectangle touches no screen, for example after a monitor is unplugged, the
        // window keeps its saved size but moves 20 px inside the primary working area.
        var surUnEcran = Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(r));
        if (!surUnEcran)
            r = new Rectangle(ecran.Left + 20, ecran.Top + 20, w, h);
        Bounds = r;
        if (Get("max") == "1") WindowState = FormWindowState.Maximized;
    }
    /// <summary>
    /// Returns the value's text, so numbers stored by SaveSettings come back as strings that GetInt
    /// parses again.
    /// </summary>
    private string Get(string k) { object v; return settings.TryGetValue(k, out v) && v != null ? v.ToString() : null; }
    private int GetInt(string k, int d) { int v; return int.TryParse(Get(k), out v) ? v : d; }

    private void SaveSettings()
    {
        try
        {
            // While the window is maximized or minimized, RestoreBounds holds the normal
            // rectangle. That rectangle is saved so a restore after the next start has sensible
            // bounds.
            var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            settings["x"] = r.X; settings["y"] = r.Y; settings["w"] = r.Width; settings["h"] = r.Height;
            settings["max"] = WindowState == FormWindowState.Maximized ? "1" : "0";
            // Failures are only logged, so closing is never blocked.
            File.WriteAllText(SettingsPath, json.Serialize(settings), System.Text.Encoding.UTF8);
        }
        catch (Exception ex) { Program.Log("réglages: " + ex.Message); }
    }

    // ---------------------------------------------------------------------
    // WebView2
    // ---------------------------------------------------------------------
    private async Task InitWeb()
    {
        try
        {
            // Profil PRIVÉ à Syrilio (ne partage pas le cache/session d'Edge).
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.AppDir, "profil"), new CoreWebView2EnvironmentOptions());
            await web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Offers the runtime download page, then closes the form, which ends Application.Run.
            if (MessageBox.Show(this,
                    "Le composant Microsoft Edge WebView2 est absent de ce PC.\n\nOuvrir la page de téléchargement Microsoft ?",
                    WindowTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            Close();
            return;
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, while the user only sees its message.
            Program.Log("init: " + ex);
            MessageBox.Show(this, "Démarrage impossible : " + ex.Message, WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }

        // Both catch blocks return, so from here CoreWebView2 is ready.
        var cw = web.CoreWebView2;
        cw.Settings.IsStatusBarEnabled = false;
        cw.Settings.AreDevToolsEnabled = false;
        // The version token is added to the browser's own user agent, not put in its place.
        cw.Settings.UserAgent = cw.Settings.UserAgent + " Syrilio/" + Updater.Current();

        // Caméra et presse-papiers : on autorise NOS pages seulement.
        cw.PermissionRequested += (s, e) =>
        {
            // Only camera and clipboard-read requests from the app's hosts are granted. All other
            // requests keep their default state.
            if (IsOurs(e.Uri) &&
                (e.PermissionKind == CoreWebView2PermissionKind.Camera || e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead))
                e.State = CoreWebView2PermissionState.Allow;
        };
        // Liens externes → navigateur du PC, jamais dans la fenêtre.
        cw.NewWindowRequested += (s, e) =>
        {
            // New windows that point to the app's own hosts are not marked handled, so WebView2's
            // default handling applies.
            if (!IsOurs(e.Uri)) { e.Handled = true; OpenExternal(e.Uri); }
        };
        cw.NavigationStarting += (s, e) =>
        {
            // data: and about: addresses load in place. Every other outside address is cancelled
            // here and handed to OpenExternal, which opens only http and https.
            if (!IsOurs(e.Uri) && !e.Uri.StartsWith("data:") && !e.Uri.StartsWith("about:"))
            { e.Cancel = true; OpenExternal(e.Uri); }
        };
        cw.NavigationCompleted += (s, e) =>
        {
            // A navigation cancelled in NavigationStarting ends with OperationCanceled. Leaving
            // that status out stops an outside link from showing the offline page.
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                // Loading the offline page usually succeeds. Each failed retry shows it again and
                // restarts the timer, so retries repeat every 8 seconds until a load works.
                cw.NavigateToString(OfflinePage());
                retryTimer.Start();
            }
        };
        cw.WebMessageReceived += OnMessage;

        cw.Navigate(StartUrl);
    }

    /// <summary>Messages venant de l'application web (reset appareil, etc.).</summary>
    private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Expects a JSON string such as {"type":"reset"}. A non-string message or bad JSON ends in
        // the catch and is only logged.
        try
        {
            var m = json.Deserialize<Dictionary<string, object>>(e.TryGetWebMessageAsString());
            object t;
            if (m != null && m.TryGetValue("type", out t) && (t as string) == "reset")
            {
                web.CoreWebView2.CookieManager.DeleteAllCookies();
                // device must be replaced before Navigate, because StartUrl reads it. Cookies are
                // cleared first, so the server sees a fresh session with the new id.
                device = LoadDevice(true);
                Program.Log("reset : nouvel appareil " + device);
                web.CoreWebView2.Navigate(StartUrl);
            }
        }
        catch (Exception ex) { Program.Log("message: " + ex.Message); }
    }

    /// <summary>
    /// Needs an exact, case-insensitive match on one of the two portal host names, or a loopback
    /// host. Other subdomains fail the check. Relative or unparsable strings make the Uri
    /// constructor throw, which returns false.
    /// </summary>
    private static bool IsOurs(string uri)
    {
        try
        {
            var u = new Uri(uri);
            return u.Host.Equals("portal.example", StringComparison.OrdinalIgnoreCase)
                || u.Host.Equals("www.portal.example", StringComparison.OrdinalIgnoreCase)
                || u.IsLoopback;
        }
        catch { return false; }
    }

    /// <summary>
    /// The shell opens http and https addresses with the user's default handler; any other scheme
    /// is dropped. Errors are ignored.
    /// </summary>
    private static void OpenExternal(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// The Retry button links to StartUrl as it was when the page was built. A later device reset
    /// does not change that link.
    /// </summary>
    private string OfflinePage() =>
        "<!doctype html><meta charset=utf-8><body style=\"margin:0;height:100vh;display:flex;align-items:center;justify-content:center;background:#F4F3EF;color:#0E1013;font-family:Segoe UI,sans-serif\">" +
        "<div style=\"text-align:center;max-width:440px\"><h2 style=\"margin:8px 0\">Pas de connexion</h2>" +
        "<p style=\"color:#6B6B70\">Syrilio a besoin d'internet. Nouvel essai automatique toutes les 8 secondes…</p>" +
        "<button onclick=\"location.href='" + StartUrl + "'\" style=\"margin-top:10px;padding:11px 24px;border:0;border-radius:12px;background:#0040FF;color:#fff;font-weight:700;cursor:pointer\">Réessayer</button></div>";
}
