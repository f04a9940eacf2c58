using System;
using System.IO;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // On efface le reste d'une mise a jour precedente, avant tout.
        Maj.Nettoyer();
        // On n'emploie que TLS 1.1 et 1.2 pour joindre les sites.
        System.Net.ServicePointManager.SecurityProtocol =
            System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

        // Flags are tested in this order and the first one found decides the mode.
        if (Array.IndexOf(args, "--lancer") >= 0)
        {
            try { Installer.Lancer(); return 0; }
            catch (Exception e) { File.AppendAllText(Fenetre.LogFile, "ERREUR : " + e.Message + "\r\n"); return 1; }
        }
        if (Array.IndexOf(args, "--rapport") >= 0)
        {
            // Le rapport de la machine, ecrit dans le dossier de travail.
            File.WriteAllText(Path.Combine(Installer.Work, "rapport.txt"), Installer.Rapport(), new System.Text.UTF8Encoding(false));
            return 0;
        }
        if (Array.IndexOf(args, "--maj-test") >= 0)
        {
            // Outil de verification, a la demande : manifeste, signature, telechargement, puis remplacement.
            var maj = Maj.Verifier();
            Action<string> journal = delegate(string s) { File.AppendAllText(Fenetre.LogFile, "MAJ-TEST " + s + "\r\n"); };
            if (maj == null) { journal("aucune mise a jour (version " + Maj.CouranteTexte + ")"); return 0; }
            journal("mise a jour trouvee : " + maj.Version + " | notes=" + maj.Notes);
            try
            {
                string f = Maj.Telecharger(maj, delegate(double p) { });
                journal("telechargee et verifiee : " + f);
                // Application.Exit does not stop this method, so the following log line is still
                // written.
                Maj.Remplacer(f);   // --maj-test remplace pour de vrai, c'est le scenario complet : il se relance
                journal("remplacee, relance");
            }
            catch (Exception e) { journal("ERREUR " + e.Message); return 1; }
            return 0;
        }
        if (Array.IndexOf(args, "--capture") >= 0)
        {
            // Capture d'ecran de la fenetre.
            Application.EnableVisualStyles();
            // This must be set before the window is built so it skips the update check.
            Fenetre.SansMaj = true;      // captures d'ecran : pas de verification de mise a jour
            var w = new Fenetre();
            int i = Array.IndexOf(args, "--capture");
            if (i + 1 >= args.Length) { File.AppendAllText(Fenetre.LogFile, "ERREUR : --capture sans nom de fichier\r\n"); return 1; }
            w.CapturerEcran(args[i + 1], Array.IndexOf(args, "--options") >= 0, Array.IndexOf(args, "--details") >= 0,
                Array.IndexOf(args, "--occupe") >= 0 ? "occupe" : "");
            return 0;
        }
        if (Array.IndexOf(args, "--verifier") >= 0)
        {
            // Diagnostic : ce que cette machine aurait a installer, sans rien toucher.
            string formule = Installer.FormuleInstallee();
            File.AppendAllText(Fenetre.LogFile, "VERIF formule=" + formule + " a-installer=["
                + string.Join(", ", Installer.ModsAInstaller(formule != "leger").ToArray()) + "]\r\n");
            return 0;
        }

        int auto = Array.IndexOf(args, "--auto");
        if (auto >= 0)
        {
            Installer.IgnoreAbonnes = Array.IndexOf(args, "--ignore-abonnes") >= 0;
            string pz = Opt(args, "--pz"), zomboid = Opt(args, "--zomboid");
            // Only the word "complet" after --auto selects the full install; any other word
            // selects the other one.
            try { Installer.Run(args[auto + 1] == "complet", pz, zomboid, delegate(string s) { File.AppendAllText(Fenetre.LogFile, s + "\r\n"); Console.WriteLine(s); }, delegate(int n, int t) { }); return 0; }
            catch (Exception e) { File.AppendAllText(Fenetre.LogFile, "ERREUR : " + e.Message + "\r\n"); return 1; }
        }

        Application.EnableVisualStyles();
        Application.Run(new Fenetre());
        return 0;
    }

    static string Opt(string[] args, string k)
    {
        int i = Array.IndexOf(args, k);
        // Returns null when the flag is absent or is the last argument; "--pz D:\PZ" gives
        // "D:\PZ".
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
