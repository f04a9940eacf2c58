using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

public class InstallerTests
{
    [Fact]
    public void FormuleEtModsAInstallerSuiventLeManifeste()
    {
        string travail = Banc.NouveauTravail();
        Assert.Null(Installer.FormuleInstallee());
        Assert.Equal(Config.Items.Length, Installer.ModsAInstaller(true).Count);

        Directory.CreateDirectory(travail);
        File.WriteAllText(Path.Combine(travail, "installe.txt"), "leger\r\n" + string.Join(",", Installer.IdsPour(false)) + "\r\n");
        Assert.Equal("leger", Installer.FormuleInstallee());
        Assert.Empty(Installer.ModsAInstaller(false));
        Assert.Equal(new[] { "Viewpoint - Étagères et modèles 3D", "Proper Ragdolls", "6277 modèles 3D pour Viewpoint",
            "Viewpoint - Loot visible", "Viewpoint Tactical (armes 3D)" }, Installer.ModsAInstaller(true));

        File.WriteAllText(Path.Combine(travail, "installe.txt"), "complet\r\n" + string.Join(",", Installer.IdsPour(true)) + "\r\n");
        Assert.Equal("complet", Installer.FormuleInstallee());
        Assert.Empty(Installer.ModsAInstaller(true));
    }

    /// <summary>
    /// Run va jusqu'a la liste de serveurs sans SteamCMD : les elements sont deja dans dl/ et un
    /// fichier tient la place de steamcmd.exe. Rend le dossier de donnees.
    /// </summary>
    static string PreparerRun()
    {
        string travail = Banc.NouveauTravail();
        Directory.CreateDirectory(Path.Combine(travail, "steamcmd"));
        File.WriteAllText(Path.Combine(travail, "steamcmd/steamcmd.exe"), "");
        string contenu = Path.Combine(travail, "dl/steamapps/workshop/content/108600");
        Directory.CreateDirectory(contenu);
        foreach (string id in Installer.IdsPour(false))
            Assert.Equal(0, Banc.Executer("cp", "-R", Path.Combine(Banc.Stubs, "workshop", id), contenu));
        string donnees = Path.Combine(travail, "Zomboid");
        Directory.CreateDirectory(Path.Combine(donnees, "db"));
        return donnees;
    }

    static List<string> Run(string donnees)
    {
        var lignes = new List<string>();
        Installer.IgnoreAbonnes = true;
        Installer.Run(false, Banc.Jeu, donnees, lignes.Add, delegate (int n, int t) { });
        return lignes;
    }

    [Fact]
    public void RunMetLeServeurDansUneListeNeuve()
    {
        string donnees = PreparerRun();
        string liste = Path.Combine(donnees, "db/ServerListSteam.db");
        File.WriteAllText(liste + "-journal", "reste d'une ancienne base");
        Run(donnees);
        string contenu = Encoding.ASCII.GetString(File.ReadAllBytes(liste));
        Assert.Contains(Config.Host, contenu);
        Assert.Contains(Config.Pass, contenu);
        Assert.False(File.Exists(liste + "-journal"));
    }

    [Fact]
    public void RunLaisseUneListeRemplieOuQuiNommeDejaLeServeur()
    {
        string donnees = PreparerRun();
        string liste = Path.Combine(donnees, "db/ServerListSteam.db");
        var grande = new byte[40961];
        File.WriteAllBytes(liste, grande);
        Assert.Contains("La liste de serveurs du jeu contient déjà des données : le serveur n'a pas été ajouté automatiquement.", Run(donnees));
        Assert.Equal(grande, File.ReadAllBytes(liste));

        // Une petite liste qui tient deja un favori de l'utilisateur, sur une autre adresse.
        byte[] favori = File.ReadAllBytes(Path.Combine(Banc.Racine, "src/ServerListSteam.db"));
        Encoding.ASCII.GetBytes("198.51.100.9").CopyTo(favori, Encoding.ASCII.GetString(favori).IndexOf(Config.Host));
        File.WriteAllBytes(liste, favori);
        Assert.Contains("La liste de serveurs du jeu contient déjà des données : le serveur n'a pas été ajouté automatiquement.", Run(donnees));
        Assert.Equal(favori, File.ReadAllBytes(liste));

        byte[] deja = Encoding.ASCII.GetBytes("liste " + Config.Host + " " + Config.Pass);
        File.WriteAllBytes(liste, deja);
        Assert.Contains("Le serveur est déjà dans la liste du jeu.", Run(donnees));
        Assert.Equal(deja, File.ReadAllBytes(liste));
    }

    [Fact]
    public void TelechargerRendLeFichierVerifieOuRienDuTout()
    {
        byte[] corps = Encoding.UTF8.GetBytes("nouvelle version du lanceur");
        string sha = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(corps)).Replace("-", "").ToLowerInvariant();
        using (var serveur = new HttpListener())
        {
            string url = Banc.Servir(serveur, corps);
            string f = Maj.Telecharger(new Maj.Info { Version = new Version(9, 0, 1), Url = url, Sha256 = sha }, delegate (double p) { });
            Assert.Equal(corps, File.ReadAllBytes(f));

            var faux = new Maj.Info { Version = new Version(9, 0, 2), Url = url, Sha256 = new string('0', 64) };
            var e = Assert.Throws<Exception>(() => Maj.Telecharger(faux, delegate (double p) { }));
            Assert.Equal("Le fichier téléchargé ne correspond pas à la somme annoncée.", e.Message);
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(f), "Rejoindre-Zomboid-9.0.2.exe")));
        }
    }
}
