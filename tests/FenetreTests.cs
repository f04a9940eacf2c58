using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

/// <summary>Les fenetres, sous Xvfb : capture, installation et lancement, mise a jour.</summary>
public class FenetreTests
{
    static void Cliquer(Control c)
    {
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
    }

    [Fact]
    public void CaptureMontreToutLaFenetre()
    {
        string travail = Banc.NouveauTravail(), simple = Path.Combine(Banc.Temporaire(), "simple.png"), tout = Path.Combine(Banc.Temporaire(), "tout.png");
        Fenetre.SansMaj = true;
        var w = new Fenetre();
        w.CapturerEcran(simple, false, false, "");
        Assert.Equal(0, Banc.Demarrer("--capture", tout, "--options", "--details", "--occupe"));
        using (var a = new Bitmap(simple))
        using (var b = new Bitmap(tout))
        {
            Assert.Equal(w.ClientSize, a.Size);
            Assert.Equal(a.Width, b.Width);
            Assert.True(b.Height > a.Height + 200);
            // Le bouton est dans l'image : vif quand il attend, terne pendant l'installation.
            Assert.Equal(FenetreMaj.Accent.ToArgb(), a.GetPixel(40, 143).ToArgb());
            Assert.NotEqual(FenetreMaj.Accent.ToArgb(), b.GetPixel(40, 143).ToArgb());
        }
    }

    [Fact]
    public void FenetreInstallePuisLance()
    {
        string travail = Banc.NouveauTravail();
        Banc.MettreEnPlace(travail);
        Fenetre.SansMaj = true;
        using (var w = new Fenetre())
        {
            w.Show();
            BoutonRond go = w.Controls.OfType<BoutonRond>().Single();
            Assert.Equal("Installer", go.Text);
            Cliquer(go);
            Assert.False(go.Enabled);
            Banc.Attendre(() => go.Enabled);
            Assert.Equal("Jouer", go.Text);
            Assert.Contains("Mods activés : ZombieBuddy,", Banc.Lire(travail, "journal.txt"));
            Assert.Contains("Mods activés : ZombieBuddy,", w.Controls.OfType<TextBox>().Single().Text);
            Assert.StartsWith("complet\r\n", Banc.Lire(travail, "installe.txt"));

            Cliquer(go);
            string erreurs = Path.Combine(travail, "java-erreurs.txt");
            Banc.Attendre(() => File.Exists(erreurs) && File.ReadAllText(erreurs).Contains("-cachedir"));
            Assert.Contains("-javaagent:", Banc.Lire(travail, "lancement.txt"));
        }
    }

    [Fact]
    public void FenetreMontreUnEchecDInstallation()
    {
        string travail = Banc.NouveauTravail();
        Banc.MettreEnPlace(travail);
        // Un SteamCMD qui ne telecharge rien.
        File.Delete(Path.Combine(travail, "steamcmd/steamcmd.exe"));
        File.WriteAllText(Path.Combine(travail, "steamcmd/steamcmd.exe"), "#!/bin/sh\n");
        Assert.Equal(0, Banc.Executer("chmod", "+x", Path.Combine(travail, "steamcmd/steamcmd.exe")));
        Fenetre.SansMaj = true;
        using (var w = new Fenetre())
        {
            w.Show();
            BoutonRond go = w.Controls.OfType<BoutonRond>().Single();
            Cliquer(go);
            Banc.Attendre(() => go.Enabled);
            Assert.Equal("Installer", go.Text);
            Assert.Contains(w.Controls.OfType<Label>(), l => l.Text.StartsWith("Impossible de télécharger : ZombieBuddy") && l.ForeColor == FenetreMaj.Accent);
            Assert.Contains("ERREUR : Impossible de télécharger : ZombieBuddy", Banc.Lire(travail, "journal.txt"));
        }
    }

    [Fact]
    public void FenetreMajProposeDeReessayerApresUnFichierFaux()
    {
        using (var serveur = new HttpListener())
        {
            var info = new Maj.Info { Version = new Version(9, 0, 3), Url = Banc.Servir(serveur, Encoding.UTF8.GetBytes("faux")), Sha256 = new string('0', 64) };
            using (var f = new FenetreMaj(info))
            {
                f.Show();
                BoutonRond go = f.Controls.OfType<BoutonRond>().Single();
                Cliquer(go);
                Banc.Attendre(() => go.Enabled);
                Assert.Equal("Réessayer", go.Text);
                Assert.Contains(f.Controls.OfType<Label>(), l => l.Text == "Le fichier téléchargé ne correspond pas à la somme annoncée." && l.Visible);
            }
        }
    }
}
