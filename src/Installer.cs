/*
 * Prepares and launches a modded copy of the game that is kept apart from the Steam install. Run
 * looks through the Steam libraries and fetches missing workshop items with SteamCMD. It skips
 * items the account already has, unless IgnoreAbonnes is set, then copies their mod folders into a
 * separate data folder, writes the mod list, the manifest and the game-folder file, and may seed
 * the server list. Lancer later reads the game-folder file and the files Run copied, builds the
 * Java command line from the game's own launch JSON and starts it through cmd. Rapport gathers
 * those same files and logs into one diagnostic text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

static class Installer
{
    /// <summary>
    /// When true, Run ignores items already present in a Steam library's workshop folder and
    /// downloads every selected item itself.
    /// </summary>
    public static bool IgnoreAbonnes;

    /// <summary>
    /// Root of every file this class writes (SteamCMD, downloads, manifest, launch and error logs),
    /// recomputed on each read from the local application data folder.
    /// </summary>
    public static string Work { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RejoindreZomboid"); } }
    public static string ZbDir { get { return Path.Combine(Work, "zb"); } }
    public static string DonneesDir { get { return Path.Combine(Work, "Zomboid"); } }
    /// <summary>
    /// True once Run has copied the native library and written the mod list; Lancer refuses to
    /// start otherwise.
    /// </summary>
    public static bool Installe { get { return File.Exists(Path.Combine(ZbDir, "zbNative.dll")) && File.Exists(Path.Combine(DonneesDir, @"mods\default.txt")); } }
    /// <summary>
    /// First line holds "complet" or "leger" and the second line the comma-separated item ids, as
    /// written at the end of Run.
    /// </summary>
    static string Manifeste { get { return Path.Combine(Work, "installe.txt"); } }

    /// <summary>
    /// Selects item ids in Config.Items order: all 11 when full is true, otherwise only the 6
    /// marked required.
    /// </summary>
    public static List<string> IdsPour(bool full)
    {
        List<string> ids = new List<string>();
        foreach (object[] it in Config.Items)
        {
            if (full || (bool)it[3]) ids.Add((string)it[1]);
        }
        return ids;
    }

    /// <summary>
    /// Returns the first manifest line trimmed, or null when the manifest is missing, unreadable or
    /// empty.
    /// </summary>
    public static string FormuleInstallee()
    {
        try
        {
            string[] l = File.ReadAllLines(Manifeste);
            return l.Length > 0 ? l[0].Trim() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Names of selected items whose id is absent from the manifest's second line. With no
    /// manifest, every selected item is listed.
    /// </summary>
    public static List<string> ModsAInstaller(bool full)
    {
        List<string> deja = new List<string>();
        try
        {
            string[] l = File.ReadAllLines(Manifeste);
            if (l.Length > 1)
            {
                deja.AddRange(l[1].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }
        catch { }
        List<string> noms = new List<string>();
        foreach (string id in IdsPour(full))
        {
            if (!deja.Contains(id)) noms.Add(NomDe(id));
        }
        return noms;
    }

    // Lance le jeu avec le Java du jeu (jre64), les options du fichier du jeu,
    // l'agent ZombieBuddy et le dossier de données séparé.
    public static Process Lancer()
    {
        // The folder recorded by Run is used only if it still holds the game jar; otherwise the
        // Steam libraries are searched again.
        string dir = null;
        try { dir = File.ReadAllText(Path.Combine(Work, "jeu-steam.txt")).Trim(); }
        catch { }
        if (string.IsNullOrEmpty(dir) || !File.Exists(Path.Combine(dir, "projectzomboid.jar")))
        {
            dir = FindGame();
        }
        if (dir == null || !Installe)
            throw new Exception("Le jeu n'est pas encore préparé : clique d'abord sur Installer.");

        // javaw.exe is preferred for this existence check, but the process started below uses
        // java.exe from the same folder when that file exists.
        string java = Path.Combine(dir, @"jre64\bin\javaw.exe");
        if (!File.Exists(java)) java = Path.Combine(dir, @"jre64\bin\java.exe");
        if (!File.Exists(java))
            throw new Exception("Java du jeu introuvable (" + Path.Combine(dir, "jre64") + "). Vérifie les fichiers du jeu dans Steam.");

        // Fichiers indispensables du Java du jeu.
        List<string> jvmIncomplet = new List<string>();
        // Each missing file is named by its path under jre64, so the error says exactly what to
        // restore.
        string[] jvmRequis = new string[] { @"bin\java.exe", @"bin\java.dll", @"bin\jli.dll", @"bin\instrument.dll", @"bin\server\jvm.dll" };
        foreach (string r in jvmRequis)
        {
            if (!File.Exists(Path.Combine(dir, "jre64", r))) jvmIncomplet.Add(r);
        }
        if (jvmIncomplet.Count > 0)
        {
            throw new Exception("Java du jeu incomplet (manque : " + string.Join(", ", jvmIncomplet.ToArray()) + "). Dans Steam : clic droit sur Project Zomboid, Propriétés, Fichiers installés, Vérifier l'intégrité des fichiers.");
        }

        // Options et classe de démarrage recopiées du fichier réel de ce jeu.
        List<string> opts = new List<string>();
        string main = "zombie.gameStates.MainScreenState";
        string cp = "./;projectzomboid.jar";
        try
        {
            // Parsed with regexes, not a JSON reader. vmArgs strings are unescaped, slashes in
            // mainClass become dots (so "a/b/C" gives "a.b.C"), and classpath entries are joined
            // with semicolons. Any failure keeps the defaults set just above.
            string json = File.ReadAllText(Path.Combine(dir, "ProjectZomboid64.json"));
            Match vm = Regex.Match(json, "\"vmArgs\"\\s*:\\s*\\[(.*?)\\]", RegexOptions.Singleline);
            if (vm.Success)
            {
                foreach (Match o in Regex.Matches(vm.Groups[1].Value, "\"((?:[^\"\\\\]|\\\\.)*)\""))
                    opts.Add(Regex.Unescape(o.Groups[1].Value));
            }
            Match mc = Regex.Match(json, "\"mainClass\"\\s*:\\s*\"([^\"]+)\"");
            if (mc.Success) main = mc.Groups[1].Value.Replace('/', '.');
            Match cpm = Regex.Match(json, "\"classpath\"\\s*:\\s*\\[(.*?)\\]", RegexOptions.Singleline);
            if (cpm.Success)
            {
                List<string> parts = new List<string>();
                foreach (Match c in Regex.Matches(cpm.Groups[1].Value, "\"([^\"]*)\"")) parts.Add(c.Groups[1].Value);
                if (parts.Count > 0) cp = string.Join(";", parts.ToArray());
            }
        }
        catch { }
        // Fallback options, used only when no vmArgs string could be read.
        if (opts.Count == 0)
        {
            opts.AddRange(new string[] {
                "-Djava.awt.headless=true",
                "--enable-native-access=ALL-UNNAMED",
                "--add-exports=java.base/jdk.internal.misc=ALL-UNNAMED",
                "-Dzomboid.steam=1",
                "-Dzomboid.znetlog=1",
                "-XX:-CreateCoredumpOnCrash",
                "-XX:-OmitStackTraceInFastThrow",
                "-Xmx3072m",
                "-Djava.library.path=./win64/;./" });
        }

        List<string> aq = new List<string>();
        foreach (string o in opts)
        {
            // Agent options and these two collector flags from the JSON are dropped; the Java
            // agent from ZbDir is added after the loop instead.
            if (o.StartsWith("-agentlib:zbNative") || o.StartsWith("-agentpath:")) continue;
            if (o == "-XX:+UseZGC" || o == "-XX:+UseShenandoahGC") continue;
            aq.Add(Q(o));
        }
        // L'agent de lancement est ZombieBuddy en Java.
        aq.Add(Q("-javaagent:" + Path.Combine(ZbDir, "ZombieBuddy.jar")));
        // Order matters: JVM options, then -cp, then the main class, so that -cachedir after it
        // goes to the game rather than to Java.
        aq.Add("-cp"); aq.Add(Q(cp));
        aq.Add(main);
        aq.Add(Q("-cachedir=" + DonneesDir));

        string partie = string.Join(" ", aq.ToArray());

        // Commande écrite dans un fichier pour le diagnostic.
        try
        {
            // Written without a byte order mark; Rapport copies this file back into the
            // diagnostic.
            File.WriteAllText(Path.Combine(Work, "lancement.txt"), "\"" + java + "\" " + partie + "\r\nDossier : " + dir + "\r\n", new UTF8Encoding(false));
        }
        catch { }

        // La sortie du Java passe par cmd qui écrit dans un fichier de notre choix.
        string sorties = Path.Combine(Work, "java-erreurs.txt");
        // Deleted first so that the file Rapport shows holds only output from this launch.
        try { File.Delete(sorties); } catch { }
        string javaCli = Path.Combine(Path.GetDirectoryName(java), "java.exe");
        if (!File.Exists(javaCli)) javaCli = java;
        // cmd /c strips the outer pair of quotes, leaving the quoted java path, the arguments and
        // a stderr redirect to the errors file. The returned process is cmd, which runs until that
        // java command ends.
        string args = "/c \"\"" + javaCli + "\" " + partie + " 2>\"" + sorties + "\"\"";
        return Process.Start(new ProcessStartInfo("cmd.exe", args)
        {
            WorkingDirectory = dir,
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }

    /// <summary>
    /// Quotes an argument only when it contains a space, tab or double quote, escaping inner quotes
    /// with a backslash. For example, a b becomes "a b", while -Xmx3072m is returned unchanged.
    /// </summary>
    static string Q(string a)
    {
        if (a.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return a;
        return "\"" + a.Replace("\"", "\\\"") + "\"";
    }

    // Texte unique du diagnostic : tout ce qui explique un refus de lancement.
    public static string Rapport()
    {
        // Each source is read inside its own try, so one unreadable file does not stop the rest of
        // the report.
        StringBuilder b = new StringBuilder();
        b.AppendLine("Rejoindre Zomboid " + Maj.CouranteTexte + " | " + Environment.OSVersion + " | " + (Environment.Is64BitOperatingSystem ? "x64" : "x86"));
        try
        {
            FileInfo exe = new FileInfo(System.Windows.Forms.Application.ExecutablePath);
            b.AppendLine("Fichier lancé : " + exe.FullName + " (" + exe.Length + " octets, " + exe.LastWriteTime.ToString("yyyy-MM-dd HH:mm") + ")");
        }
        catch { }
        try { b.AppendLine(File.ReadAllText(Path.Combine(Work, "lancement.txt"))); } catch { }
        try
        {
            string game = null;
            try { game = File.ReadAllText(Path.Combine(Work, "jeu-steam.txt")).Trim(); } catch { }
            if (string.IsNullOrEmpty(game)) game = FindGame();
            if (game != null)
            {
                b.AppendLine("--- Java du jeu (" + Path.Combine(game, @"jre64") + ")");
                // Unlike the check in Lancer, javaw.exe is reported here too, each file with its
                // size or ABSENT.
                string[] req = new string[] { @"bin\java.exe", @"bin\javaw.exe", @"bin\java.dll", @"bin\jli.dll", @"bin\instrument.dll", @"bin\server\jvm.dll" };
                foreach (string r in req)
                {
                    string f = Path.Combine(game, "jre64", r);
                    b.AppendLine("  " + r + " : " + (File.Exists(f) ? new FileInfo(f).Length + " octets" : "ABSENT"));
                }
                string rel = Path.Combine(game, @"jre64\release");
                if (File.Exists(rel))
                {
                    foreach (string l in File.ReadAllLines(rel))
                    {
                        if (l.StartsWith("IMPLEMENTOR=") || l.StartsWith("JAVA_VERSION=") || l.StartsWith("OS_ARCH=")) b.AppendLine("  " + l);
                    }
                }
                b.AppendLine("  ZombieBuddy : " + (File.Exists(Path.Combine(ZbDir, "zbNative.dll")) ? "zbNative.dll présent" : "zbNative.dll ABSENT") + ", " + (File.Exists(Path.Combine(ZbDir, "ZombieBuddy.jar")) ? "ZombieBuddy.jar présent" : "ZombieBuddy.jar ABSENT"));
            }
        }
        catch { }
        // For each log, only the last 40 lines are kept, and each line is cut to 300 characters; a
        // missing file adds "(introuvable)".
        foreach (string f in new string[] { Path.Combine(Work, "java-erreurs.txt"), Path.Combine(DonneesDir, "console.txt"), Path.Combine(Work, "journal.txt") })
        {
            b.AppendLine("--- " + f);
            try
            {
                string[] ls = File.ReadAllLines(f);
                for (int i = Math.Max(0, ls.Length - 40); i < ls.Length; i++) b.AppendLine(ls[i].Length > 300 ? ls[i].Substring(0, 300) : ls[i]);
            }
            catch { b.AppendLine("(introuvable)"); }
        }
        return b.ToString();
    }

    /// <summary>
    /// Library roots in search order: the registry's Steam path with forward slashes turned into
    /// backslashes, then each path in libraryfolders.vdf with doubled backslashes collapsed, then a
    /// fixed default. Duplicates are kept, and a registry or file error leaves only the default.
    /// </summary>
    static List<string> Libs()
    {
        List<string> libs = new List<string>();
        try
        {
            string sp = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string ?? "";
            if (sp.Length > 0)
            {
                sp = sp.Replace('/', '\\');
                libs.Add(sp);
                string vdf = Path.Combine(sp, @"steamapps\libraryfolders.vdf");
                if (File.Exists(vdf))
                {
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                        libs.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
                }
            }
        }
        catch { }
        libs.Add(@"C:\Program Files (x86)\Steam");
        return libs;
    }

    /// <summary>
    /// Returns the first library whose game folder holds the launch JSON, or null.
    /// </summary>
    public static string FindGame()
    {
        foreach (string sp in Libs())
        {
            string p = Path.Combine(sp, @"steamapps\common\ProjectZomboid");
            if (File.Exists(Path.Combine(p, "ProjectZomboid64.json"))) return p;
        }
        return null;
    }

    // Mod auquel le compte est abonné : présent dans le dossier partagé de Steam,
    // donc jamais retéléchargé quand il est déjà là.
    static string Abonne(string id)
    {
        // An item counts as subscribed only when its folder in some library's workshop content has
        // a mods subfolder.
        foreach (string sp in Libs())
        {
            string d = Path.Combine(sp, @"steamapps\workshop\content\108600\" + id);
            if (Directory.Exists(Path.Combine(d, "mods"))) return d;
        }
        return null;
    }

    /// <summary>
    /// Approximate size in megabytes from Config.Items, or 0 for an unknown id.
    /// </summary>
    static long TailleMo(string id)
    {
        foreach (object[] it in Config.Items) { if ((string)it[1] == id) return (int)it[2]; }
        return 0;
    }

    /// <summary>
    /// Sums every file below dir and truncates to whole megabytes, so 1,500,000 bytes gives 1. An
    /// error during the walk returns what was summed before it, usually 0.
    /// </summary>
    static long DossierMo(string dir)
    {
        long t = 0;
        try
        {
            foreach (FileInfo f in new DirectoryInfo(dir).GetFiles("*", SearchOption.AllDirectories)) t += f.Length;
        }
        catch { }
        return t / (1024 * 1024);
    }

    /// <summary>
    /// Steps run in this order: SteamCMD, downloads, mod copies, native files and game-folder file,
    /// server list, default.txt, and the manifest last. A run that throws part way therefore leaves
    /// the manifest as it was.
    /// </summary>
    public static void Run(bool full, string pzDir, string zomboidDir, Action<string> log, Action<int, int> progress)
    {
        // Checked first, before anything is downloaded or overwritten.
        if (Process.GetProcessesByName("ProjectZomboid64").Length > 0)
            throw new Exception("Project Zomboid est ouvert. Ferme le jeu puis relance l'installation.");
        if (!File.Exists(Path.Combine(pzDir, "ProjectZomboid64.json")))
            throw new Exception("Le dossier du jeu n'est pas valide (ProjectZomboid64.json introuvable) :\n" + pzDir);

        List<string> ids = new List<string>();
        foreach (object[] it in Config.Items)
            if (full || (bool)it[3]) ids.Add((string)it[1]);

        // SteamCMD is fetched and extracted only when its executable is missing; the zip is
        // removed after extraction.
        string steamCmdDir = Path.Combine(Work, "steamcmd");
        string steamCmd = Path.Combine(steamCmdDir, "steamcmd.exe");
        if (!File.Exists(steamCmd))
        {
            log("Téléchargement de SteamCMD (outil officiel de Valve)...");
            Directory.CreateDirectory(steamCmdDir);
            string zip = Path.Combine(Work, "steamcmd.zip");
            using (WebClient c = new WebClient()) c.DownloadFile(Config.SteamCmdZip, zip);
            ZipFile.ExtractToDirectory(zip, steamCmdDir);
            File.Delete(zip);
        }

        string contentDir = Path.Combine(Work, @"dl\steamapps\workshop\content\108600");
        Dictionary<string, string> dirs = new Dictionary<string, string>();
        HashSet<string> viaSteam = new HashSet<string>(); // fournis par Steam lui-même, évite un doublon
        List<string> aTelecharger = new List<string>();
        // Each id falls into exactly one case: provided by a Steam library, already downloaded
        // under contentDir, or queued for download.
        foreach (string id in ids)
        {
            string abonne = IgnoreAbonnes ? null : Abonne(id);
            if (abonne != null)
            {
                dirs[id] = abonne;
                viaSteam.Add(id);
                log("  déjà abonné sur Steam, rien à télécharger : " + NomDe(id));
            }
            else if (Directory.Exists(Path.Combine(contentDir, id))) dirs[id] = Path.Combine(contentDir, id);
            else aTelecharger.Add(id);
        }

        // Only queued items count toward the total. With nothing already present, the required set
        // gives 15+33+26+25+64+1 = 164 MB and the full set gives 1513 MB.
        long totalMo = 0;
        foreach (string id in aTelecharger) totalMo += TailleMo(id);

        // Plusieurs tentatives : un téléchargement interrompu revient dans la liste
        // si le dossier complet du mod n'a pas pu être trouvé ensuite.
        for (int essai = 1; essai <= 3 && aTelecharger.Count > 0; essai++)
        {
            // Les éléments déjà complets ne retournent pas dans SteamCMD.
            List<string> aFaire = new List<string>();
            // An item is asked for again only while its folder under contentDir is missing, so
            // later attempts request only what is still absent.
            foreach (string id in aTelecharger) if (!Directory.Exists(Path.Combine(contentDir, id))) aFaire.Add(id);
            if (aFaire.Count == 0) break;
            log(essai == 1
                ? "Téléchargement depuis Steam : " + aFaire.Count + " élément(s), environ " + totalMo + " Mo. La première fois, SteamCMD se met d'abord à jour (1 à 2 minutes)..."
                : "Nouvel essai pour " + aFaire.Count + " élément(s) manquant(s)...");
            StringBuilder args = new StringBuilder();
            // One SteamCMD call logs in anonymously, downloads every pending item into Work\dl,
            // and quits.
            args.Append("+force_install_dir \"" + Path.Combine(Work, "dl") + "\" +login anonymous");
            foreach (string id in aFaire) args.Append(" +workshop_download_item 108600 " + id);
            args.Append(" +quit");

            ProcessStartInfo psi = new ProcessStartInfo(steamCmd, args.ToString());
            psi.WorkingDirectory = steamCmdDir;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;

            // Mesure en direct dans le dossier : SteamCMD n'affiche aucun pourcentage en direct.
            bool fin = false;
            // Progress is the growth of the whole Work folder since this attempt began, capped at
            // totalMo. The total passed is at least 1, so a zero total still gives a usable bar.
            long avant = DossierMo(Work);
            Thread mesure = new Thread(delegate()
            {
                int secondes = 0;
                // The loop checks fin once a second; the finally block below sets it, so the
                // thread stops once SteamCMD exits or fails to start.
                while (!fin)
                {
                    Thread.Sleep(1000);
                    secondes++;
                    long recu = Math.Max(0L, DossierMo(Work) - avant);
                    progress((int)Math.Min(recu, totalMo), (int)Math.Max(1L, totalMo));
                    if (secondes % 5 == 0) log("  ... " + recu + " Mo reçus" + (totalMo > 0 ? " sur environ " + totalMo + " Mo" : "") + " (" + secondes + " s)");
                }
            });
            mesure.IsBackground = true;
            mesure.Start();
            try
            {
                using (Process p = Process.Start(psi))
                {
                    // The error stream is drained in the background so a full pipe cannot block SteamCMD.
                    p.BeginErrorReadLine();
                    string line;
                    // Standard output is read line by line until SteamCMD closes it; only success
                    // lines and error lines reach the log.
                    while ((line = p.StandardOutput.ReadLine()) != null)
                    {
                        Match m = Regex.Match(line, @"Success\. Downloaded item (\d+)");
                        if (m.Success) log("  téléchargé : " + NomDe(m.Groups[1].Value));
                        else if (line.Contains("ERROR") || line.Contains("Failed")) log("  " + line.Trim());
                    }
                    p.WaitForExit();
                }
            }
            finally { fin = true; }
        }

        // After the attempts, any item still missing stops the install; every other downloaded
        // item is recorded in dirs.
        foreach (string id in aTelecharger)
        {
            if (!Directory.Exists(Path.Combine(contentDir, id)))
                throw new Exception("Impossible de télécharger : " + NomDe(id) + "\nVérifie ta connexion internet puis relance.");
            dirs[id] = Path.Combine(contentDir, id);
        }

        string modsDest = Path.Combine(zomboidDir, "mods");
        Directory.CreateDirectory(modsDest);

        List<string> modIds = new List<string>();
        foreach (string id in ids)
        {
            // Every selected id has an entry in dirs here, because each one was classified above
            // or confirmed just before.
            string src = Path.Combine(dirs[id], "mods");
            foreach (string sub in Directory.GetDirectories(src))
            {
                string dest = Path.Combine(modsDest, Path.GetFileName(sub));
                // A folder with the same name is removed even for Steam-provided items, which are
                // then not copied here.
                if (Directory.Exists(dest)) Directory.Delete(dest, true);
                // Un mod fourni par Steam n'est pas recopié.
                if (!viaSteam.Contains(id)) CopyDir(sub, dest);

                // Each mod.info contributes its first id= value not already collected, so mod ids
                // follow item order and appear only once.
                foreach (string info in Directory.GetFiles(sub, "mod.info", SearchOption.AllDirectories))
                {
                    foreach (string line in File.ReadAllLines(info))
                    {
                        Match m = Regex.Match(line, @"^\s*id\s*=\s*(.+?)\s*$");
                        if (m.Success && !modIds.Contains(m.Groups[1].Value))
                        {
                            modIds.Add(m.Groups[1].Value);
                            break;
                        }
                    }
                }
            }
            log((viaSteam.Contains(id) ? "  utilisé via Steam : " : "  installé : ") + NomDe(id));
        }

        // Les fichiers de ZombieBuddy sont recopiés tels quels ; aucun fichier du jeu n'est modifié.
        string zblibs = Path.Combine(dirs["3619862853"], @"mods\ZombieBuddy\libs");
        Directory.CreateDirectory(ZbDir);
        File.Copy(Path.Combine(zblibs, "zbNative.dll"), Path.Combine(ZbDir, "zbNative.dll"), true);
        File.Copy(Path.Combine(zblibs, "ZombieBuddy.jar"), Path.Combine(ZbDir, "ZombieBuddy.jar"), true);
        // Dossier trouvé au moment de l'installation : le lancement n'a pas à le deviner plus tard.
        File.WriteAllText(Path.Combine(Work, "jeu-steam.txt"), Path.GetFullPath(pzDir), new UTF8Encoding(false));
        log("ZombieBuddy prêt. Le jeu Steam n'est pas modifié.");

        // Serveur ajouté à la liste du jeu : inscrit dans la base de données du jeu (ServerListSteam.db).
        try
        {
            string db = Path.Combine(zomboidDir, "db");
            Directory.CreateDirectory(db);
            string serveurs = Path.Combine(db, "ServerListSteam.db");
            bool dejaServeur = false;
            bool enRegle = true; // une liste déjà remplie n'est jamais écrasée
            if (File.Exists(serveurs))
            {
                // The server is detected by an ASCII search of the raw bytes for both the host and
                // the password.
                byte[] brut = File.ReadAllBytes(serveurs);
                string contenu = Encoding.ASCII.GetString(brut);
                dejaServeur = contenu.Contains(Config.Host) && contenu.Contains(Config.Pass);
                // Any file larger than 40960 bytes is left alone.
                enRegle = brut.Length <= 40960;
                // Under that size, a table page (type 13) past sqlite_master (page 1) that holds
                // a row shows servers or accounts the user already saved.
                int page = brut.Length > 17 ? brut[16] << 8 | brut[17] : 0;
                if (page == 1) page = 65536;
                for (int o = page; page >= 512 && o + 4 < brut.Length; o += page)
                    if (brut[o] == 13 && (brut[o + 3] << 8 | brut[o + 4]) > 0) enRegle = false;
            }
            if (!dejaServeur && enRegle)
            {
                // The list is replaced by a resource embedded in this assembly, which overwrites
                // the existing file.
                using (Stream t = Assembly.GetExecutingAssembly().GetManifestResourceStream("ServerListSteam.db"))
                using (FileStream f = File.Create(serveurs))
                    t.CopyTo(f);
                // Leftover journal, WAL and shared-memory files of the old database are deleted,
                // so SQLite does not apply them to the replaced file.
                foreach (string r in new string[] { serveurs + "-journal", serveurs + "-wal", serveurs + "-shm" })
                    if (File.Exists(r)) File.Delete(r);
                log("Serveur ajouté à la liste du jeu (Multijoueur, Favoris).");
            }
            else if (dejaServeur)
            {
                log("Le serveur est déjà dans la liste du jeu.");
            }
            else
            {
                log("La liste de serveurs du jeu contient déjà des données : le serveur n'a pas été ajouté automatiquement.");
            }
        }
        catch (Exception e)
        {
            // Any failure in this step is only logged, and the install continues.
            log("Ajout du serveur à la liste impossible (" + e.Message + "). Entre l'adresse à la main.");
        }

        // ZombieBuddy est chargé en premier.
        modIds.Remove("ZombieBuddy");
        // Inserted at the front even if no mod.info declared that id.
        modIds.Insert(0, "ZombieBuddy");

        // Les mods ajoutés à la main sont conservés.
        string defTxt = Path.Combine(modsDest, "default.txt");
        List<string> gardes = new List<string>();
        // Used when there is no existing file or no mods block, so the new file then ends with an
        // empty maps block.
        string apres = "\r\nmaps\r\n{\r\n}\r\n";
        if (File.Exists(defTxt))
        {
            string dejaPresent = File.ReadAllText(defTxt);
            // Entries of an existing mods block that are not among the installed ids are kept
            // after them, and the text after the block is kept unchanged. For example, an old
            // block with A and X, where A is installed, keeps X.
            Match bloc = Regex.Match(dejaPresent, @"mods\s*\{([^}]*)\}");
            if (bloc.Success)
            {
                foreach (Match m in Regex.Matches(bloc.Groups[1].Value, @"mod\s*=\s*(.+?)\s*,?\s*(?:\r?\n|$)"))
                    if (!modIds.Contains(m.Groups[1].Value)) gardes.Add(m.Groups[1].Value);
                apres = dejaPresent.Substring(bloc.Index + bloc.Length);
            }
        }
        StringBuilder def = new StringBuilder();
        def.Append("VERSION = 1,\r\n\r\nmods\r\n{\r\n");
        foreach (string mid in modIds) def.Append("    mod = " + mid + ",\r\n");
        foreach (string mid in gardes) def.Append("    mod = " + mid + ",\r\n");
        def.Append("}\r\n").Append(apres);
        File.WriteAllText(defTxt, def.ToString(), new UTF8Encoding(false));
        log("Mods activés : " + string.Join(", ", modIds.ToArray()));
        // Written last. It records the selection and every selected id, which ModsAInstaller
        // compares against.
        File.WriteAllText(Manifeste, (full ? "complet" : "leger") + "\r\n" + string.Join(",", ids.ToArray()) + "\r\n", new UTF8Encoding(false));
        // Completes the bar, using the item count rather than megabytes.
        progress(ids.Count, ids.Count);
    }

    /// <summary>
    /// Falls back to the id itself when Config.Items has no matching entry.
    /// </summary>
    static string NomDe(string id) { foreach (object[] it in Config.Items) { if ((string)it[1] == id) return (string)it[0]; } return id; }

    /// <summary>
    /// Recursive copy that overwrites existing files; files already in dst but not in src are kept.
    /// </summary>
    static void CopyDir(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (string f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
        foreach (string d in Directory.GetDirectories(src)) CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
    }
}
