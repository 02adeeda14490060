/*
 * Self-update at startup. It fetches JSON with version, url and sha256, and when the remote
 * version is newer it downloads the executable and checks its SHA-256. It then renames the running
 * file aside, copies the download into its place and launches it. TryUpdate returns true only once
 * the new process has started, which makes Program.Run exit. Any failure is logged and returns
 * false, so the current version starts normally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace Syrilio;

/// <summary>
/// Mise à jour au démarrage : l'exécutable interroge l'adresse de version du serveur.
/// Si elle est plus récente, il se remplace par le téléchargé et redémarre.
/// Comme tout Syrilio s'exécute ensuite dans WebView2, TOUTE la page se met à jour
/// aussi.
/// </summary>
internal static class Updater
{
    public const string VersionUrl = "https://portal.example/studio/api/version";

    /// <summary>true si l'on s'est relancé nous-mêmes : on quitte sans ouvrir la fenêtre.</summary>
    public static bool TryUpdate()
    {
        var exe = Assembly.GetExecutingAssembly().Location;
        // Removes the file left by the previous update. This can fail while the old process is
        // still exiting, which is ignored.
        try { if (File.Exists(exe + ".old")) File.Delete(exe + ".old"); } catch { }

        try
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            Dictionary<string, object> info;
            using (var wc = new System.Net.WebClient())
            {
                wc.Headers[System.Net.HttpRequestHeader.UserAgent] = "Syrilio/" + Current();
                wc.Encoding = Encoding.UTF8;
                info = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<Dictionary<string, object>>(wc.DownloadString(VersionUrl));
            }
            var version = Get(info, "version");
            var url = Get(info, "url");
            var sha = (Get(info, "sha256") ?? "").ToLowerInvariant();
            // All three fields must exist and the hash must be exactly 64 characters, the hex
            // length of a SHA-256 digest.
            if (version == null || url == null || sha.Length != 64) return false;

            Version distante;
            // Versions compare numerically. Example: local "1.2.3" and remote "1.2.10" give an
            // update, while an equal, older or unparsable remote version does not.
            if (!Version.TryParse(version, out distante) || distante <= Version.Parse(Current())) return false;
            // on n'exécute que ce que NOUS publions
            if (!url.StartsWith("https://portal.example/")) return false;

            // The splash is disposed when this block exits, including on return true.
            using (var ecran = Splash("Mise à jour vers la version " + version + "…"))
            {
                var dossier = Path.Combine(Program.AppDir, "maj");
                Directory.CreateDirectory(dossier);
                var neuve = Path.Combine(dossier, "Syrilio-" + version + ".exe");
                using (var wc = new System.Net.WebClient()) wc.DownloadFile(url, neuve);

                // intégrité : sans cette vérification, un CDN ou un réseau hostile
                // donnerait l'exécution de code à distance
                string recu;
                // Lowercase hex without dashes, matching how sha was normalised above.
                using (var fs = File.OpenRead(neuve))
                    recu = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(fs))
                                       .Replace("-", "").ToLowerInvariant();
                // On a mismatch the download is deleted and the running executable is left
                // untouched.
                if (recu != sha)
                {
                    Program.Log("maj : empreinte incorrecte, ignorée");
                    File.Delete(neuve);
                    return false;
                }

                var ancien = exe + ".old";
                if (File.Exists(ancien)) File.Delete(ancien);
                File.Move(exe, ancien);                  // un exe en cours d'exécution peut être renommé, pas écrasé
                // If the copy fails, the original is renamed back and the exception reaches the
                // outer catch, which returns false.
                try { File.Copy(neuve, exe, true); }
                catch { File.Move(ancien, exe); throw; } // rien n'a bougé en cas d'échec
                try { File.Delete(neuve); } catch { }

                // --apres-maj makes the new process wait for this one to release the instance
                // mutex.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "--apres-maj")
                { UseShellExecute = false });
                Program.Log("maj : " + Current() + " → " + version);
                return true;
            }
        }
        catch (Exception ex) { Program.Log("maj : " + ex.Message); }
        return false;
    }

    /// <summary>
    /// Major.minor.build, for example "1.2.3". Used in the user agent, the start URL and the
    /// version check.
    /// </summary>
    public static string Current() => Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

    private static string Get(Dictionary<string, object> d, string k)
    {
        object v;
        // A missing key or a null value gives null. Anything else gives its ToString.
        return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : null;
    }

    /// <summary>
    /// A borderless, topmost notice. DoEvents lets it paint before the blocking download on the UI
    /// thread.
    /// </summary>
    private static Form Splash(string text)
    {
        var f = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.CenterScreen,
            Size = new System.Drawing.Size(380, 110),
            BackColor = System.Drawing.Color.FromArgb(0x0E, 0x10, 0x13),
            TopMost = true,
            ShowInTaskbar = true,
            Text = "Syrilio",
        };
        f.Controls.Add(new Label
        {
            Text = text,
            ForeColor = System.Drawing.Color.White,
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Font = new System.Drawing.Font("Segoe UI", 11f, System.Drawing.FontStyle.Bold),
        });
        f.Show();
        Application.DoEvents();
        return f;
    }
}
