using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syrilio.Tests;

/// <summary>AppDir du processus de test : XDG_DATA_HOME est posé avant le premier accès à Program.</summary>
internal static class Commun
{
    public static readonly string Racine = TrouverRacine(AppDomain.CurrentDomain.BaseDirectory);
    public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Syrilio.exe");
    public static readonly string AppDir = Preparer();

    private static string TrouverRacine(string d) => Directory.Exists(Path.Combine(d, "stubs")) ? d : TrouverRacine(Path.GetDirectoryName(d.TrimEnd('/')));

    private static string Preparer()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dossier());
        var appDir = LireAppDir();
        Directory.CreateDirectory(appDir);
        ExtraireChargeur();
        return appDir;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string LireAppDir() => Program.AppDir;

    public static void ExtraireChargeur()
        => typeof(Program).GetMethod("ExtractLoader", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

    public static string Dossier()
    {
        var d = Path.Combine(Path.GetTempPath(), "syrilio-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static string Journal(string appDir = null)
    {
        var f = Path.Combine(appDir ?? AppDir, "journal.txt");
        return File.Exists(f) ? File.ReadAllText(f) : "";
    }

    /// <summary>Fait tourner la boucle de messages jusqu'à ce que fini() soit vrai.</summary>
    public static void Attendre(Func<bool> fini, int secondes = 30)
    {
        var limite = DateTime.Now.AddSeconds(secondes);
        while (!fini())
        {
            Assert.True(DateTime.Now < limite, "délai dépassé");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}

/// <summary>stubs/portal lancé pour un test ; Lignes reçoit ce qu'il écrit pour chaque requête.</summary>
internal sealed class Portail : IDisposable
{
    private readonly Process process;
    public readonly List<string> Lignes = new List<string>();

    public Portail(params string[] args)
    {
        var psi = new ProcessStartInfo("python3", string.Join(" ", new[] { Path.Combine(Commun.Racine, "stubs", "portal", "portal.py") }.Concat(args)))
        { UseShellExecute = false, RedirectStandardOutput = true };
        process = Process.Start(psi);
        process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Lignes) Lignes.Add(e.Data); };
        process.BeginOutputReadLine();
        Attendre("portal :");
    }

    public string Ligne(string texte) { lock (Lignes) return Lignes.LastOrDefault(l => l.Contains(texte)); }

    public string Attendre(string texte, int secondes = 30)
    {
        Commun.Attendre(() => Ligne(texte) != null, secondes);
        return Ligne(texte);
    }

    public void Dispose() { process.Kill(); process.WaitForExit(); }
}

/// <summary>Syrilio.exe copié seul dans un dossier vide et lancé avec mono, AppDir sous un XDG_DATA_HOME neuf.</summary>
internal sealed class Essai : IDisposable
{
    public readonly string App = Commun.Dossier(), Donnees = Commun.Dossier();
    public readonly Portail Portail;
    public string AppDir => Path.Combine(Donnees, "Syrilio");
    public string Exe => Path.Combine(App, "Syrilio.exe");

    public Essai(params string[] portail)
    {
        File.Copy(Commun.Exe, Exe);
        Portail = new Portail(portail);
    }

    public void Lancer()
    {
        var psi = new ProcessStartInfo("mono", Exe) { UseShellExecute = false, WorkingDirectory = App };
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Donnees;
        Process.Start(psi);
    }

    public void Dispose()
    {
        Process.Start("pkill", "-f " + App).WaitForExit();
        Portail.Dispose();
    }
}
