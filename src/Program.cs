/*
 * Entry point. It registers loading of embedded assemblies, allows one instance through a named
 * mutex and prepares the per-user folder. Run then extracts the WebView2 loader, tries an update
 * and opens MainForm only if no update relaunched the app. A relaunched process gets --apres-maj
 * and waits for the old one to release the mutex. Log appends timestamped lines to a file in
 * AppDir for all three classes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Syrilio;

internal static class Program
{
    /// <summary>
    /// Holds settings, the device id, the browser profile, the extracted loader, downloads and the
    /// log.
    /// </summary>
    public static readonly string AppDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syrilio");

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr FindWindow(string cls, string title);

    [STAThread]
    private static void Main(string[] args)
    {
        // Registered first so that embedded assemblies resolve before any type from them is
        // needed.
        AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbedded;

        // Syrilio est un SEUL logiciel : une seconde ouverture se contente de remettre
        // la fenêtre existante au premier plan.
        // --apres-maj : l'ancien processus peut encore tenir le verrou quelques
        // instants — on attend qu'il ait fini de partir au lieu de conclure « déjà là ».
        bool premiere;
        // The process owns the mutex from creation until Main returns, so after an update the old
        // process releases it only on exit.
        using var instance = new Mutex(true, "Syrilio.Instance", out premiere);
        if (!premiere && Array.IndexOf(args, "--apres-maj") >= 0)
        {
            // Waits up to 20 seconds. An abandoned mutex means the previous owner exited without
            // releasing it, and this thread now owns it, so it counts as acquired.
            try { premiere = instance.WaitOne(20000); }
            catch (AbandonedMutexException) { premiere = true; }
        }
        if (!premiere)
        {
            var autre = FindWindow(null, MainForm.WindowTitle);
            // If no window with that title is found, this process simply exits.
            if (autre != IntPtr.Zero) { ShowWindow(autre, 9); SetForegroundWindow(autre); }
            return;
        }

        // Dossier propre, renommé Syrilio (les machines déjà présentes gardent le leur)
        try
        {
            // The old folder is moved only when the new one does not exist yet. Failures are
            // ignored and CreateDirectory below still ensures the folder exists.
            var ancien = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Novus");
            if (!Directory.Exists(AppDir) && Directory.Exists(ancien))
                Directory.Move(ancien, AppDir);
        }
        catch { }
        Directory.CreateDirectory(AppDir);

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Exceptions on the UI thread are logged and the app keeps running. The domain-wide
        // handler only logs.
        Application.ThreadException += (s, e) => Log("UI: " + e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (s, e) => Log("FATAL: " + e.ExceptionObject);

        Run();
    }

    /// <summary>
    /// Keeping this body in its own method stops its types from being resolved while Main is
    /// compiled, which is before the AssemblyResolve handler is registered.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Run()
    {
        // Must run before anything creates a WebView2 environment.
        ExtractLoader();
        // Mise à jour AVANT tout : si une version plus récente existe, l'exécutable
        // est remplacé et relancé — l'utilisateur ne voit qu'un court écran.
        if (Updater.TryUpdate()) return;

        Application.Run(new MainForm());
    }

    /// <summary>Charge les assemblies embarquées en ressource dans l'exécutable.</summary>
    private static Assembly ResolveEmbedded(object sender, ResolveEventArgs args)
    {
        // Maps an assembly to the resource "<simple name>.dll". Returning null lets normal
        // resolution fail as usual.
        var name = new AssemblyName(args.Name).Name + ".dll";
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if (stream == null) return null;
        var bytes = new byte[stream.Length];
        stream.Read(bytes, 0, bytes.Length);
        return Assembly.Load(bytes);
    }

    /// <summary>
    /// WebView2Loader.dll est embarqué dans l'exécutable et extrait une fois
    /// dans le dossier de l'utilisateur, qui est alors indiqué au chargeur
    /// natif via SetLoaderDllFolderPath — API officielle du SDK, à appeler
    /// AVANT toute création d'environnement. C'est ce qui rend Syrilio
    /// AUTONOME : aucun fichier ne doit rester à côté du .exe.
    /// </summary>
    private static void ExtractLoader()
    {
        var dir = Path.Combine(AppDir, "bin", Assembly.GetExecutingAssembly().GetName().Version.ToString());
        Directory.CreateDirectory(dir);
        var dll = Path.Combine(dir, "WebView2Loader.dll");
        if (!File.Exists(dll))
            using (var src = Assembly.GetExecutingAssembly().GetManifestResourceStream("WebView2Loader.dll"))
            using (var dst = File.Create(dll))
                src.CopyTo(dst);
        SetLoaderFolder(dir);
    }

    /// <summary>
    /// Kept separate so CoreWebView2Environment is resolved only when this method runs.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SetLoaderFolder(string dir)
        => CoreWebView2Environment.SetLoaderDllFolderPath(dir);

    public static void Log(string msg)
    {
        // Never throws. Times are local.
        try { File.AppendAllText(Path.Combine(AppDir, "journal.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine); } catch { }
    }
}
