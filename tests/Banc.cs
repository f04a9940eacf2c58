using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Les tests changent XDG_DATA_HOME et PATH du processus : ils passent un a un.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Banc d'essai : un dossier de travail neuf par test (XDG_DATA_HOME, donc LocalApplicationData)
/// et la commande de demarrage de stubs/. HOME vient de tests.runsettings.
/// </summary>
static class Banc
{
    public static readonly string Racine = ChercherRacine();
    public static readonly string Stubs = Path.Combine(Racine, "stubs");
    public static readonly string Jeu = Path.Combine(Stubs, "steam/steamapps/common/ProjectZomboid");
    public static readonly string Exe = Path.Combine(Racine, "src/bin/Debug/net48/Rejoindre-Zomboid.exe");

    static string ChercherRacine()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
        return d;
    }

    public static string Temporaire()
    {
        string d = Path.Combine(Path.GetTempPath(), "rz-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Un dossier de travail qui n'existe pas encore ; c'est Installer.Work.</summary>
    public static string NouveauTravail()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temporaire());
        return Installer.Work;
    }

    /// <summary>
    /// Ce que fait stubs/demarrer.sh avant de lancer le programme, pour une fenetre ouverte ici :
    /// SteamPath dans le registre de Mono, SteamCMD dans le dossier de travail, cmd.exe sur le PATH.
    /// </summary>
    public static void MettreEnPlace(string travail)
    {
        string cle = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".mono/registry/CurrentUser/software/valve/steam");
        Directory.CreateDirectory(cle);
        File.WriteAllText(Path.Combine(cle, "values.xml"), "<values>\n<value name=\"SteamPath\" type=\"string\">" + Path.Combine(Stubs, "steam") + "</value>\n</values>\n");
        Directory.CreateDirectory(Path.Combine(travail, "steamcmd"));
        Assert.Equal(0, Executer("ln", "-s", Path.Combine(Stubs, "steamcmd.exe"), Path.Combine(travail, "steamcmd/steamcmd.exe")));
        if (!Environment.GetEnvironmentVariable("PATH").StartsWith(Stubs + ":"))
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public static string Lire(string travail, string fichier) { return File.ReadAllText(Path.Combine(travail, fichier)); }

    /// <summary>Le programme, depuis la racine du projet, par la commande de demarrage (stubs/demarrer.sh) ou, sans elle, par mono.</summary>
    public static int Demarrer(params string[] args) { return Executer(Path.Combine(Stubs, "demarrer.sh"), args); }
    public static int Mono(params string[] args) { return Executer("mono", new[] { Exe }.Concat(args).ToArray()); }

    public static int Executer(string programme, params string[] args)
    {
        var psi = new ProcessStartInfo(programme, string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Racine };
        using (Process p = Process.Start(psi))
        {
            p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(120000));
            return p.ExitCode;
        }
    }

    /// <summary>Fait tourner les messages de la fenetre jusqu'a ce que la condition tienne.</summary>
    public static void Attendre(Func<bool> condition)
    {
        var limite = DateTime.Now.AddSeconds(60);
        while (!condition())
        {
            Assert.True(DateTime.Now < limite, "délai dépassé");
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>Sert le meme corps a chaque requete sur 127.0.0.1 ; l'adresse de base.</summary>
    public static string Servir(HttpListener serveur, byte[] corps)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        string url = "http://127.0.0.1:" + port + "/";
        serveur.Prefixes.Add(url);
        serveur.Start();
        new Thread(delegate ()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext c = serveur.GetContext();
                    c.Response.ContentLength64 = corps.Length;
                    c.Response.OutputStream.Write(corps, 0, corps.Length);
                    c.Response.Close();
                }
            }
            catch { }
        }) { IsBackground = true }.Start();
        return url;
    }
}
