using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Syrilio.Tests;

/// <summary>
/// MainForm dans le processus de test, la page jouée par la doublure WebView2. Les positions
/// attendues supposent l'écran 1600x1000 de la commande de test du README.
/// </summary>
public class FenetreTests : IDisposable
{
    private static readonly string Reglages = Path.Combine(Commun.AppDir, "reglages.json");
    private static readonly string Appareil = Path.Combine(Commun.AppDir, "appareil.txt");
    private MainForm fenetre;
    private WebView2 web;
    private Portail portail;

    private CoreWebView2 Page => web.CoreWebView2;

    private void Ouvrir(bool avecPortail = true)
    {
        if (avecPortail) portail = new Portail();
        fenetre = new MainForm();
        web = fenetre.Controls.OfType<WebView2>().Single();
        fenetre.Show();
        Commun.Attendre(() => Page != null);
        if (avecPortail) Commun.Attendre(() => web.Text.Contains("Appareil"));
    }

    public void Dispose()
    {
        fenetre?.Dispose();
        portail?.Dispose();
    }

    private static Dictionary<string, object> LireReglages()
        => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Reglages));

    [Fact]
    public void Geometrie_restauree_puis_enregistree()
    {
        File.WriteAllText(Reglages, "{\"x\":100,\"y\":80,\"w\":1000,\"h\":700,\"max\":\"0\",\"url\":\"https://portal.example/studio/app\"}");
        Ouvrir();
        Assert.Equal("Syrilio", fenetre.Text);
        Assert.Equal(new Rectangle(100, 80, 1000, 700), fenetre.Bounds);
        fenetre.Bounds = new Rectangle(120, 90, 1100, 720);
        fenetre.Close();
        var r = LireReglages();
        Assert.Equal(new object[] { 120, 90, 1100, 720, "0", "https://portal.example/studio/app" },
            new[] { r["x"], r["y"], r["w"], r["h"], r["max"], r["url"] });
    }

    [Theory]
    [InlineData("{\"x\":-5000,\"y\":-5000,\"w\":1000,\"h\":700}", 20, 20, 1000, 700)]
    [InlineData("pas du json", 100, 50, 1400, 900)]
    public void Geometrie_hors_ecran_ou_illisible(string contenu, int x, int y, int w, int h)
    {
        File.WriteAllText(Reglages, contenu);
        Ouvrir();
        Assert.Equal(new Rectangle(x, y, w, h), fenetre.Bounds);
    }

    /// <summary>Sous Mono, WindowState ne se lit qu'avant l'affichage : l'enregistrement d'une fenêtre agrandie ne s'essaie pas ici.</summary>
    [Fact]
    public void Geometrie_fenetre_agrandie()
    {
        File.WriteAllText(Reglages, "{\"x\":100,\"y\":80,\"w\":1000,\"h\":700,\"max\":\"1\"}");
        fenetre = new MainForm();
        Assert.Equal(FormWindowState.Maximized, fenetre.WindowState);
    }

    [Theory]
    [InlineData("  PC-0123456789abc \n", "PC-0123456789abc")]
    [InlineData("PC-0123456789ab", null)]
    public void Identifiant_appareil(string contenu, string garde)
    {
        File.WriteAllText(Appareil, contenu);
        Ouvrir();
        var appareil = garde ?? File.ReadAllText(Appareil);
        if (garde == null) Assert.Matches("^PC-[0-9a-f]{32}$", appareil);
        Assert.Contains("device=" + appareil + "&", portail.Ligne("/studio/app"));
    }

    [Fact]
    public void Reset_appareil()
    {
        Ouvrir();
        var ancien = File.ReadAllText(Appareil);
        Page.PostWebMessageFromPage("{\"type\":\"reset\"}");
        var nouveau = File.ReadAllText(Appareil);
        Assert.NotEqual(ancien, nouveau);
        Assert.EndsWith("| Cookie: None", portail.Attendre("device=" + nouveau + "&"));
        Assert.Contains("reset : nouvel appareil " + nouveau, Commun.Journal());
    }

    [Theory]
    [InlineData("pas du json", true)]
    [InlineData("{\"type\":\"autre\"}", false)]
    public void Message_sans_reset(string message, bool journalise)
    {
        Ouvrir();
        var appareil = File.ReadAllText(Appareil);
        var avant = Commun.Journal().Length;
        Page.PostWebMessageFromPage(message);
        Assert.Equal(appareil, File.ReadAllText(Appareil));
        Assert.Equal(journalise, Commun.Journal().Substring(avant).Contains("message: "));
        Assert.DoesNotContain("reset", Commun.Journal().Substring(avant));
    }

    /// <summary>Le gestionnaire du test passe après celui de MainForm : il lit sa décision puis arrête le chargement.</summary>
    [Theory]
    [InlineData("https://example.org/", true)]
    [InlineData("https://autre.portal.example/", true)]
    [InlineData("pas une adresse", true)]
    [InlineData("https://www.portal.example/studio/app", false)]
    [InlineData("http://127.0.0.1:8080/", false)]
    [InlineData("data:text/html,bonjour", false)]
    [InlineData("about:blank", false)]
    public void Regles_de_navigation(string adresse, bool annulee)
    {
        Ouvrir();
        var debuts = new List<string>();
        bool? decision = null;
        CoreWebView2NavigationCompletedEventArgs fin = null;
        Page.NavigationStarting += (s, e) =>
        {
            debuts.Add(e.Uri);
            if (e.Uri == adresse) { decision = e.Cancel; e.Cancel = true; }
        };
        Page.NavigationCompleted += (s, e) => fin = e;
        Page.Navigate(adresse);
        Commun.Attendre(() => fin != null);
        Assert.Equal(annulee, decision);
        Assert.Equal(CoreWebView2WebErrorStatus.OperationCanceled, fin.WebErrorStatus);
        Assert.Equal(new[] { adresse }, debuts);
        Assert.Contains("Appareil", web.Text);
    }

    [Theory]
    [InlineData("https://example.org/", true)]
    [InlineData("https://portal.example/x", false)]
    [InlineData("http://localhost:8080/", false)]
    public void Nouvelles_fenetres(string adresse, bool traitee)
    {
        Ouvrir();
        Assert.Equal(traitee, Page.OpenWindowFromPage(adresse));
    }

    /// <summary>Sous Mono, l'ouverture par le shell d'une adresse « essai:x » lance le programme de ce nom trouvé dans le PATH.</summary>
    [Fact]
    public void Adresse_ni_http_ni_https_jamais_lancee()
    {
        var dossier = Commun.Dossier();
        var temoin = Path.Combine(dossier, "lance");
        File.WriteAllText(Path.Combine(dossier, "essai:x"), "#!/bin/sh\ntouch " + temoin + "\n");
        Process.Start("chmod", "+x " + Path.Combine(dossier, "essai:x")).WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", dossier + ":" + path);
        try
        {
            Ouvrir();
            Assert.True(Page.OpenWindowFromPage("essai:x"));
            System.Threading.Thread.Sleep(1000);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.False(File.Exists(temoin));
    }

    [Theory]
    [InlineData("https://portal.example/studio/app", CoreWebView2PermissionKind.Camera, CoreWebView2PermissionState.Allow)]
    [InlineData("https://www.portal.example/studio/app", CoreWebView2PermissionKind.ClipboardRead, CoreWebView2PermissionState.Allow)]
    [InlineData("https://example.org/", CoreWebView2PermissionKind.Camera, CoreWebView2PermissionState.Default)]
    [InlineData("https://portal.example/studio/app", CoreWebView2PermissionKind.Microphone, CoreWebView2PermissionState.Default)]
    public void Permissions(string adresse, CoreWebView2PermissionKind type, CoreWebView2PermissionState etat)
    {
        Ouvrir();
        Assert.Equal(etat, Page.RequestPermissionFromPage(adresse, type));
    }

    [Fact]
    public void Hors_ligne_puis_nouvel_essai()
    {
        Ouvrir(false);
        Commun.Attendre(() => web.Text.Contains("Pas de connexion"));
        Assert.Contains("Réessayer", web.Text);
        var echec = DateTime.Now;
        portail = new Portail();
        portail.Attendre("/studio/app", 20);
        Assert.True(DateTime.Now - echec > TimeSpan.FromSeconds(6));
        Commun.Attendre(() => web.Text.Contains("Appareil"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Echec_au_demarrage(bool runtimeAbsent)
    {
        var avant = Commun.Journal().Length;
        if (runtimeAbsent) Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "/nonexistent");
        else CoreWebView2Environment.SetLoaderDllFolderPath(Commun.Dossier());
        Form boite = null;
        var minuteur = new Timer { Interval = 100 };
        minuteur.Tick += (s, e) =>
        {
            boite = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MainForm));
            if (boite != null) { minuteur.Stop(); boite.DialogResult = DialogResult.Yes; }
        };
        minuteur.Start();
        try
        {
            fenetre = new MainForm();
            fenetre.Show();
            Commun.Attendre(() => fenetre.IsDisposed);
        }
        finally
        {
            minuteur.Dispose();
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
            Commun.ExtraireChargeur();
        }
        Assert.NotNull(boite);
        Assert.Equal(!runtimeAbsent, Commun.Journal().Substring(avant).Contains("init: "));
    }
}
