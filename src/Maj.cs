/*
 * Checks for, downloads and installs a newer build of this launcher, with a window that drives the
 * process. Verifier reads a JSON manifest, keeps it only if the download address starts with the
 * fixed prefix and the RSA SHA-256 signature over "version|url|sha256" matches the embedded public
 * key, and returns an Info only for a version newer than the running one. Telecharger streams that
 * file into the temp folder and checks its SHA-256 against the signed digest. Remplacer renames
 * the running exe to ".old", copies the new file into its place, starts it and exits, and Nettoyer
 * deletes the ".old" on the next start. FenetreMaj runs the download on a worker thread and sends
 * progress, errors and the final replacement back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

/*
 * Mise a jour du lanceur. Le manifeste est une fine enveloppe ; la preuve, c'est la
 * SIGNATURE : la cle privee reste chez l'auteur, le serveur et le lanceur ne connaissent que la
 * publique, ecrite en dur. Un fichier remplace par un piratage signe une chose fausse, le lanceur
 * refuse, point.
 */
internal static class Maj
{
    public const string ManifestUrl = "https://updates.launcher.example/latest.json";
    /// <summary>
    /// Any manifest whose url does not start with this text is refused, even when its signature is
    /// valid.
    /// </summary>
    private const string Prefixe = "https://updates.launcher.example/";
    /// <summary>
    /// Holds only the modulus and exponent of the RSA key, so this code can check signatures but
    /// cannot make them.
    /// </summary>
    private const string ClePublique = "<RSAKeyValue><Modulus>wTPl/0tecyLDXCHUOC5I7oOkc7BNSs8u3ig3z3whIwWlIOSfI4A2hGnuMRdh1BQqR6UrCcuvkb0a/2FzhMLYfsc3MOl1xEXe/6QGbfORuQ0ErTDG4HtzYTs2zuA2QMLTtSvJRCrwesJBhjda0RschfDW3J6GInV15r5VDBURDqXfAyf0MY4Myy69wJYKjfdDS9lVARdpBTSLzeF2MJuBYXZ+hKxaQRune0J7Htw9NHDKtIbKbF2DCfqCN36QIilF5HIn/iZofO74R5ZmB5Wn9C/oWwNB5tVe2sJvr+nzHiqqzelEBo3i3Keks29pLkSpe3er+ZKVYw3gel8drWBqOfrk0+Y4++jULxTduQPbkPcfXwP1FDpF2cTtHra0n9+Z7pZ7kNX0sq+FQegNzYrydWTB78CUNs+6wA+L5vYSPRQIKx0xzmQ6wH2tPAp2Ht3nnAMwMROYk5VM5NsROt30BEpFrtWQcb4os8mpCIutluvEMfBu510nrR2Qfp4Kbwwl</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>
    /// Result of Verifier: Sha256 is lowercase hex, Notes is "" and Taille is 0 when the manifest
    /// omits them.
    /// </summary>
    public class Info
    {
        public Version Version;
        public string Url;
        public string Sha256;
        public string Notes;
        public long Taille;
    }

    public static Version Courante { get { return typeof(Maj).Assembly.GetName().Version; } }
    public static string CouranteTexte { get { var v = Courante; return v.Major + "." + v.Minor + "." + v.Build; } }

    /// <summary>Efface le reste d'une mise a jour precedente.</summary>
    public static void Nettoyer()
    {
        // Errors are swallowed, so a ".old" that cannot be deleted now stays until a later start
        // tries again.
        try
        {
            string ancien = Application.ExecutablePath + ".old";
            if (File.Exists(ancien)) File.Delete(ancien);
        }
        catch { }
    }

    /// <summary>La version plus recente que cette machine, avec un fichier verifie ; null sinon. Jamais d'erreur.</summary>
    public static Info Verifier()
    {
        try
        {
            var requete = (HttpWebRequest)WebRequest.Create(ManifestUrl);
            requete.Timeout = 8000;
            requete.UserAgent = "RejoindreZomboid/" + CouranteTexte;
            // Bypasses every cache so the check always sees the current manifest.
            requete.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            string corps;
            using (WebResponse reponse = requete.GetResponse())
            using (var flux = new StreamReader(reponse.GetResponseStream(), Encoding.UTF8))
                corps = flux.ReadToEnd();

            // A missing key or a value of the wrong type throws here, and the outer catch turns
            // that into null.
            var manifeste = new System.Web.Script.Serialization.JavaScriptSerializer()
                .Deserialize<Dictionary<string, object>>(corps);
            string version = (string)manifeste["version"], url = (string)manifeste["url"];
            // The digest is lowercased before the signed text is built, so the signature must have
            // been made over lowercase hex.
            string sha = ((string)manifeste["sha256"]).ToLowerInvariant(), signature = (string)manifeste["signature"];

            // Un fichier qui ne vient pas de chez nous, on ne le prend pas, meme signe.
            if (!url.StartsWith(Prefixe) || sha.Length != 64) return null;

            // Ce que l'on signe, c'est l'ensemble : version, adresse, empreinte. Rien ne se change en route.
            if (!Signature(version + "|" + url + "|" + sha, signature)) return null;

            Version v;
            if (!Version.TryParse(version, out v)
                || v <= new Version(Courante.Major, Courante.Minor, Courante.Build))
                return null;

            // "notes" and "size" are optional and fall back to "" and 0.
            return new Info
            {
                Version = v,
                Url = url,
                Sha256 = sha,
                Notes = manifeste.ContainsKey("notes") ? (string)manifeste["notes"] : "",
                Taille = manifeste.ContainsKey("size") ? Convert.ToInt64(manifeste["size"]) : 0
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns false on any error, including a signature that is not valid base64.
    /// </summary>
    private static bool Signature(string donnees, string signatureB64)
    {
        try
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(ClePublique);
                // With "SHA256", VerifyData hashes the UTF-8 bytes itself and checks a PKCS#1 v1.5
                // signature over that hash.
                return rsa.VerifyData(Encoding.UTF8.GetBytes(donnees), "SHA256", Convert.FromBase64String(signatureB64));
            }
        }
        catch { return false; }
    }

    /// <summary>Telecharge le fichier dans le dossier temporaire et verifie son empreinte. Chemin du fichier.</summary>
    public static string Telecharger(Info info, Action<double> progression)
    {
        string dossier = Path.Combine(Path.GetTempPath(), "RejoindreZomboid-Update");
        Directory.CreateDirectory(dossier);
        // The name carries the version, and File.Create below overwrites any leftover file from an
        // earlier try.
        string cible = Path.Combine(dossier, "Rejoindre-Zomboid-" + info.Version + ".exe");

        var requete = (HttpWebRequest)WebRequest.Create(info.Url);
        requete.Timeout = 30000;
        requete.UserAgent = "RejoindreZomboid/" + CouranteTexte;
        using (WebResponse reponse = requete.GetResponse())
        {
            // Uses Content-Length when the server sends one, else the manifest size; when both are
            // 0, no progress is reported.
            long total = reponse.ContentLength > 0 ? reponse.ContentLength : info.Taille;
            using (Stream flux = reponse.GetResponseStream())
            using (var ecriture = File.Create(cible))
            {
                var tampon = new byte[81920];
                long fait = 0;
                int n;
                while ((n = flux.Read(tampon, 0, tampon.Length)) > 0)
                {
                    ecriture.Write(tampon, 0, n);
                    fait += n;
                    // Called on the downloading thread, so a UI caller must marshal it itself. For
                    // example, 10 MB done of 40 MB passes 0.25.
                    if (total > 0) progression((double)fait / total);
                }
            }
        }

        // La deuxieme serrure : le fichier doit etre bien celui qui a ete signe.
        string reel;
        // The hash is read back from disk after the writer has closed, so it covers exactly the
        // bytes Remplacer will copy.
        using (var flux = File.OpenRead(cible))
            reel = BitConverter.ToString(SHA256.Create().ComputeHash(flux))
                .Replace("-", "").ToLowerInvariant();
        // On a mismatch, the file is deleted and the exception text reaches the window through
        // Echec.
        if (reel != info.Sha256)
        {
            try { File.Delete(cible); } catch { }
            throw new Exception("Le fichier téléchargé ne correspond pas à la somme annoncée.");
        }
        return cible;
    }

    /// <summary>
    /// Windows ne sait pas remplacer l'exe d'un programme en cours, mais le RENOMMER oui :
    /// on se met soi-meme a cote, on prend la place, on se relance, le nouveau efface le vieux.
    /// </summary>
    public static void Remplacer(string nouveau)
    {
        // Steps in order: clear an old leftover, rename the running exe, copy the new one to the
        // original path, start it, exit.
        string moi = Application.ExecutablePath, ancien = moi + ".old";
        if (File.Exists(ancien)) File.Delete(ancien);
        // Windows allows renaming a running exe, which frees its original name for the copy.
        File.Move(moi, ancien);
        try
        {
            File.Copy(nouveau, moi, true);
        }
        catch
        {
            try { File.Move(ancien, moi); } catch { }   // on remet l'ancien comme il etait
            throw new Exception("Impossible d'écrire dans le dossier du lanceur. Télécharge la nouvelle version depuis le site.");
        }
        // The new process starts from the same folder, and its Nettoyer removes the ".old" left
        // here.
        Process.Start(new ProcessStartInfo(moi) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(moi) });
        Application.Exit();
    }
}

/// <summary>Fenetre de mise a jour, dans le ton du lanceur.</summary>
internal class FenetreMaj : Form
{
    /// <summary>
    /// These colours are internal and static so other windows can reuse them; Accent marks errors
    /// and the hovered link.
    /// </summary>
    internal static readonly Color Fond = Color.FromArgb(20, 10, 12);
    internal static readonly Color Doux = Color.FromArgb(170, 142, 146);
    internal static readonly Color Accent = Color.FromArgb(240, 84, 92);
    private readonly Maj.Info info;
    private BoutonRond go;
    private BarreFine barre;
    private Label etat;
    private LinkLabel plusTard;

    /// <summary>
    /// barre and etat share the same spot: the bar shows during the download and the label only
    /// after a failure.
    /// </summary>
    public FenetreMaj(Maj.Info info)
    {
        this.info = info;
        Text = "Mise à jour";
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false; BackColor = Fond; ForeColor = Color.FromArgb(246, 236, 236);
        Font = new Font("Segoe UI", 10f); ClientSize = new Size(420, 260); DoubleBuffered = true;

        Controls.Add(new Label { Text = "Nouvelle version disponible", Left = 28, Top = 26, Width = 364, Height = 30,
            Font = new Font("Segoe UI Semibold", 15f), BackColor = Color.Transparent });
        string notes = string.IsNullOrEmpty(info.Notes) ? "Améliorations et corrections." : info.Notes;
        Controls.Add(new Label { Text = "Version " + info.Version + "  (tu as la " + Maj.CouranteTexte + ")",
            Left = 28, Top = 62, Width = 364, Height = 22, ForeColor = Doux, BackColor = Color.Transparent });
        Controls.Add(new Label { Text = notes, Left = 28, Top = 92, Width = 364, Height = 54, BackColor = Color.Transparent });

        go = new BoutonRond { Left = 28, Top = 156, Width = 364, Height = 46, Text = "Mettre à jour",
            Font = new Font("Segoe UI Semibold", 12f) };
        go.Click += delegate { Lancer(); };
        Controls.Add(go);
        barre = new BarreFine { Left = 28, Top = 214, Width = 364, Height = 8, Visible = false };
        Controls.Add(barre);
        etat = new Label { Left = 28, Top = 214, Width = 364, Height = 20, ForeColor = Doux, BackColor = Color.Transparent, Visible = false };
        Controls.Add(etat);

        plusTard = new LinkLabel { Text = "Plus tard", Left = 28, Top = 228, Width = 80, LinkColor = Doux,
            ActiveLinkColor = Accent, VisitedLinkColor = Doux, BackColor = Color.Transparent,
            LinkBehavior = LinkBehavior.HoverUnderline };
        // Closing with Cancel lets the caller carry on with the current version.
        plusTard.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(plusTard);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Paints a 100-pixel gradient band at the top, then a one-pixel border, since the form has
        // no system frame.
        using (var degrade = new System.Drawing.Drawing2D.LinearGradientBrush(
            new Rectangle(0, 0, Width, 100), Color.FromArgb(52, 16, 20), Fond, 90f))
            e.Graphics.FillRectangle(degrade, 0, 0, Width, 100);
        using (var fin = new Pen(Color.FromArgb(70, 34, 40))) e.Graphics.DrawRectangle(fin, 0, 0, Width - 1, Height - 1);
        base.OnPaint(e);
    }

    /// <summary>
    /// Disables the button and hides "Plus tard" so the user cannot start a second download or
    /// close the window mid-way.
    /// </summary>
    private void Lancer()
    {
        go.Enabled = false; go.Text = "Téléchargement…"; plusTard.Visible = false;
        barre.Visible = true; barre.Valeur = 0;
        // The download runs off the UI thread so the window keeps painting, and IsBackground keeps
        // the thread from holding the process open.
        new System.Threading.Thread(delegate ()
        {
            try
            {
                // Each chunk read posts its own BeginInvoke, so the bar updates on the UI thread.
                string fichier = Maj.Telecharger(info, delegate (double p) { BeginInvoke(new Action(delegate { barre.Valeur = p; })); });
                BeginInvoke(new Action(delegate { go.Text = "Installation…"; }));
                // Posted after the text change, so the replacement and Application.Exit run on the
                // UI thread once the label says "Installation…".
                BeginInvoke(new Action(delegate
                {
                    try { Maj.Remplacer(fichier); }      // on ferme ici : l'exe en cours est libre pour la copie
                    catch (Exception ex) { Echec(ex.Message); }
                }));
            }
            catch (Exception ex) { BeginInvoke(new Action(delegate { Echec(ex.Message); })); }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Shows the error in Accent and turns the button into "Réessayer", which calls Lancer again
    /// and downloads from scratch.
    /// </summary>
    private void Echec(string message)
    {
        barre.Visible = false; etat.Visible = true; etat.ForeColor = Accent; etat.Text = message; etat.Height = 36;
        go.Text = "Réessayer"; go.Enabled = true; plusTard.Visible = true; plusTard.Top = 240;
    }
}
