using System.IO;
using Xunit;

/// <summary>Les modes de Program.Main, lances comme les lancent leurs utilisateurs.</summary>
public class ModesTests
{
    [Fact]
    public void AutoLegerPuisCompletPuisVerifier()
    {
        string travail = Banc.NouveauTravail(), donnees = Path.Combine(travail, "Zomboid"), mods = Path.Combine(donnees, "mods");
        Assert.Equal(0, Banc.Demarrer("--auto", "leger", "--pz", Banc.Jeu, "--zomboid", donnees));
        Assert.True(File.Exists(Path.Combine(mods, "ProjectViewpoint/mod.info")));
        Assert.False(Directory.Exists(Path.Combine(mods, "ViewpointLoot")));
        // L'element abonne sert en place, depuis la bibliotheque de Steam.
        Assert.False(Directory.Exists(Path.Combine(mods, "AttachmentsUI")));
        Assert.Contains("utilisé via Steam : Attachments UI", Banc.Lire(travail, "journal.txt"));

        File.WriteAllText(Path.Combine(mods, "default.txt"),
            "VERSION = 1,\r\n\r\nmods\r\n{\r\n    mod = AjouteALaMain,\r\n    mod = ProjectViewpoint,\r\n}\r\n\r\nmaps\r\n{\r\n    map = Muldraugh, KY,\r\n}\r\n");
        // Le dossier du jeu donne comme dans l'exemple du README, relatif.
        Assert.Equal(0, Banc.Demarrer("--auto", "complet", "--ignore-abonnes", "--pz", "stubs/steam/steamapps/common/ProjectZomboid", "--zomboid", donnees));
        string def = File.ReadAllText(Path.Combine(mods, "default.txt"));
        Assert.StartsWith("VERSION = 1,\r\n\r\nmods\r\n{\r\n    mod = ZombieBuddy,\r\n    mod = ProjectViewpoint,\r\n", def);
        Assert.EndsWith("    mod = ViewpointTactical,\r\n    mod = AjouteALaMain,\r\n}\r\n\r\n\r\nmaps\r\n{\r\n    map = Muldraugh, KY,\r\n}\r\n", def);
        Assert.True(File.Exists(Path.Combine(mods, "AttachmentsUI/mod.info")));
        Assert.True(File.Exists(Path.Combine(travail, "zb/zbNative.dll")));
        Assert.True(File.Exists(Path.Combine(travail, "zb/ZombieBuddy.jar")));
        Assert.Equal(Banc.Jeu, Banc.Lire(travail, "jeu-steam.txt"));
        Assert.StartsWith("complet\r\n3619862853,3809306528,", Banc.Lire(travail, "installe.txt"));

        Assert.Equal(0, Banc.Demarrer("--verifier"));
        Assert.EndsWith("VERIF formule=complet a-installer=[]\r\n", Banc.Lire(travail, "journal.txt"));
    }

    [Fact]
    public void LancerRefuseAvantInstallationPuisDemarreLeJeu()
    {
        // Sans les remplacants et sur un dossier de travail qui n'existe pas encore.
        string travail = Banc.NouveauTravail();
        Assert.Equal(1, Banc.Mono("--lancer"));
        Assert.Equal("ERREUR : Le jeu n'est pas encore préparé : clique d'abord sur Installer.\r\n", Banc.Lire(travail, "journal.txt"));

        string donnees = Path.Combine(travail, "Zomboid");
        Directory.CreateDirectory(Path.Combine(travail, "zb"));
        Directory.CreateDirectory(Path.Combine(donnees, "mods"));
        File.WriteAllText(Path.Combine(travail, "zb/zbNative.dll"), "");
        File.WriteAllText(Path.Combine(donnees, "mods/default.txt"), "");
        File.WriteAllText(Path.Combine(travail, "jeu-steam.txt"), Banc.Jeu);
        Assert.Equal(0, Banc.Demarrer("--lancer"));
        string erreurs = Path.Combine(travail, "java-erreurs.txt");
        Banc.Attendre(() => File.Exists(erreurs) && File.ReadAllText(erreurs).Contains("-cachedir"));

        string commande = Banc.Lire(travail, "lancement.txt");
        Assert.Contains(" -javaagent:" + Path.Combine(travail, "zb/ZombieBuddy.jar") + " -cp .;projectzomboid.jar zombie.gameStates.MainScreenState -cachedir=" + donnees + "\r\n", commande);
        Assert.DoesNotContain("-agentlib:zbNative", commande);
        Assert.DoesNotContain("-XX:+UseZGC", commande);
        // Le Java du jeu recoit le class path en un seul mot, ';' compris.
        Assert.Contains("\n  .;projectzomboid.jar\n", File.ReadAllText(erreurs));
    }

    [Fact]
    public void RapportNommeUnFichierDuJavaAbsent()
    {
        string travail = Banc.NouveauTravail(), jeu = Path.Combine(Banc.Temporaire(), "ProjectZomboid");
        Directory.CreateDirectory(Path.Combine(jeu, "jre64/bin"));
        File.Copy(Path.Combine(Banc.Jeu, "jre64/bin/java.exe"), Path.Combine(jeu, "jre64/bin/java.exe"));
        Directory.CreateDirectory(travail);
        File.WriteAllText(Path.Combine(travail, "jeu-steam.txt"), jeu);
        Assert.Equal(0, Banc.Demarrer("--rapport"));
        string rapport = Banc.Lire(travail, "rapport.txt");
        Assert.Contains("  bin\\java.exe : " + new FileInfo(Path.Combine(jeu, "jre64/bin/java.exe")).Length + " octets", rapport);
        Assert.Contains("  bin\\server\\jvm.dll : ABSENT", rapport);
    }

    [Fact]
    public void MajTestSansManifesteEtNettoyage()
    {
        string travail = Banc.NouveauTravail(), ancien = Banc.Exe + ".old";
        File.WriteAllText(ancien, "version precedente");
        Assert.Equal(0, Banc.Demarrer("--maj-test"));
        Assert.False(File.Exists(ancien));
        Assert.StartsWith("MAJ-TEST aucune mise a jour (version " + Maj.CouranteTexte + ")", Banc.Lire(travail, "journal.txt"));
    }
}
