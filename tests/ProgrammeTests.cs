using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Syrilio.Tests;

/// <summary>Program et Updater : Syrilio.exe lancé comme son utilisateur le lance.</summary>
public class ProgrammeTests
{
    /// <summary>Début d'une ligne du journal : « yyyy-MM-dd HH:mm:ss  ».</summary>
    private const string Horodatage = @"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  ";
    private static readonly string Publiee = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "v1.0.1", "Syrilio.exe");

    [Fact]
    public void Demarrage_exe_seul()
    {
        using var essai = new Essai();
        essai.Lancer();
        var requete = essai.Portail.Attendre("/studio/app");
        var appareil = File.ReadAllText(Path.Combine(essai.AppDir, "appareil.txt"));
        Assert.Matches("^PC-[0-9a-f]{32}$", appareil);
        Assert.Contains("GET /studio/app?device=" + appareil + "&exe=1&v=1.0.0 |", requete);
        Assert.Contains(" Syrilio/1.0.0 | Cookie", requete);
        using (var chargeur = typeof(Program).Assembly.GetManifestResourceStream("WebView2Loader.dll"))
        using (var copie = new MemoryStream())
        {
            chargeur.CopyTo(copie);
            Assert.Equal(copie.ToArray(), File.ReadAllBytes(Path.Combine(essai.AppDir, "bin", "1.0.0.0", "WebView2Loader.dll")));
        }
        Assert.True(Directory.Exists(Path.Combine(essai.AppDir, "profil")));
        Assert.Equal(new[] { essai.Exe }, Directory.GetFiles(essai.App));
        Assert.Matches("^(" + Horodatage + @"maj : .*\n)+$", Commun.Journal(essai.AppDir));
    }

    [Fact]
    public void Mise_a_jour_remplace_et_relance()
    {
        using var essai = new Essai(Publiee, "1.0.1");
        essai.Lancer();
        var requete = essai.Portail.Attendre("v=1.0.1");
        Assert.Contains("maj : 1.0.0 → 1.0.1", Commun.Journal(essai.AppDir));
        Assert.Equal(File.ReadAllBytes(Publiee), File.ReadAllBytes(essai.Exe));
        Assert.False(File.Exists(essai.Exe + ".old"));
        Assert.Empty(Directory.GetFiles(Path.Combine(essai.AppDir, "maj")));
        Assert.Contains("device=" + File.ReadAllText(Path.Combine(essai.AppDir, "appareil.txt")) + "&", requete);
    }

    [Fact]
    public void Empreinte_incorrecte_ignoree()
    {
        var publiee = Path.Combine(Commun.Dossier(), "Syrilio.exe");
        File.Copy(Publiee, publiee);
        using var essai = new Essai(publiee, "1.0.1");
        File.AppendAllText(publiee, "altéré");
        essai.Lancer();
        Assert.Contains("v=1.0.0", essai.Portail.Attendre("/studio/app"));
        Assert.Contains("maj : empreinte incorrecte, ignorée", Commun.Journal(essai.AppDir));
        Assert.Equal(File.ReadAllBytes(Commun.Exe), File.ReadAllBytes(essai.Exe));
        Assert.Empty(Directory.GetFiles(Path.Combine(essai.AppDir, "maj")));
    }

    /// <summary>L'empreinte publiée ne correspond à rien : si une règle cédait, rien ne serait remplacé.</summary>
    [Theory]
    [InlineData("1.0.0")]
    [InlineData("0.9.9")]
    [InlineData("1.0.x")]
    [InlineData("1.0.10", "url=https://ailleurs.example/studio/Syrilio.exe")]
    [InlineData("1.0.10", "url=")]
    [InlineData("1.0.10", "sha256=abc")]
    public void Pas_de_mise_a_jour(string version, string champ = "")
    {
        using var portail = new Portail(Commun.Exe, version, "sha256=" + new string('0', 64), champ);
        var avant = Commun.Journal().Length;
        Assert.False(Updater.TryUpdate());
        Assert.Equal("", Commun.Journal().Substring(avant));
        Assert.Null(portail.Ligne("telechargement"));
    }

    [Fact]
    public void Portail_injoignable_sans_mise_a_jour()
    {
        var avant = Commun.Journal().Length;
        Assert.False(Updater.TryUpdate());
        Assert.Matches("^" + Horodatage + "maj : ", Commun.Journal().Substring(avant));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Ancien_dossier_Novus(bool syrilioExiste)
    {
        using var essai = new Essai();
        var novus = Path.Combine(essai.Donnees, "Novus");
        Directory.CreateDirectory(novus);
        File.WriteAllText(Path.Combine(novus, "appareil.txt"), "PC-ancien-appareil-0001");
        if (syrilioExiste) Directory.CreateDirectory(essai.AppDir);
        essai.Lancer();
        var requete = essai.Portail.Attendre("/studio/app");
        Assert.Equal(!syrilioExiste, requete.Contains("device=PC-ancien-appareil-0001&"));
        Assert.Equal(syrilioExiste, Directory.Exists(novus));
    }

    [Fact]
    public void Journal_des_exceptions_UI()
    {
        using var portail = new Portail();
        var avant = Commun.Journal().Length;
        var fil = new Thread(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] }));
        fil.SetApartmentState(ApartmentState.STA);
        fil.Start();
        Commun.Attendre(() => Application.OpenForms.OfType<MainForm>().Any());
        var fenetre = Application.OpenForms.OfType<MainForm>().First();
        var lancee = false;
        fenetre.Paint += (s, e) => { if (!lancee) { lancee = true; throw new InvalidOperationException("essai UI"); } };
        fenetre.BeginInvoke(new Action(fenetre.Invalidate));
        Commun.Attendre(() => Commun.Journal().Contains("UI: System.InvalidOperationException: essai UI"));
        fenetre.BeginInvoke(new Action(fenetre.Close));
        Assert.True(fil.Join(10000));
        Assert.Matches("\n" + Horodatage + "UI: ", "\n" + Commun.Journal().Substring(avant));
    }
}
