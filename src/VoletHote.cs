/*
 * Hosts a WebView2 browser inside the Word task pane control. The browser loads a local or server
 * page whose address and token come from a key=value link file, and the page's requests are passed
 * on to Word macros. Ouvrir starts the browser once through Demarrer, which configures it and
 * calls Naviguer if a request is pending; later calls navigate directly once the browser is ready.
 * _base is the shared anchor: navigation (apart from the data: retry page), microphone permission
 * and all messages except the retry are tied to it. Each accepted message is deferred with
 * BeginInvoke to a method that calls Connect.Word.Run and posts the result back as JSON.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QualeLia.Volet
{
    // Dans Word, le volet affiche la page servie par l'application (ou par le
    // serveur), sur une liaison locale. Word ne garde que les gestes qui lui
    // appartiennent: lire le document, y insérer un paragraphe ou la
    // bibliographie, relire et corriger un passage.
    [ComVisible(true)]
    [Guid("7C1E4F0A-52B6-4D3B-9A44-3B8A6E1D2F03")]
    [ProgId("QualeLia.VoletHote")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class VoletHote : UserControl
    {
        /// <summary>
        /// Created once by Demarrer; while it is null, Ouvrir starts the browser instead of
        /// navigating.
        /// </summary>
        private WebView2 _vue;
        /// <summary>
        /// Set only after CoreWebView2 is initialised and configured; Naviguer needs it because it
        /// uses _vue.CoreWebView2.
        /// </summary>
        private bool _pret = false;
        /// <summary>
        /// Remembers an Ouvrir call that arrives before the browser is ready, so Demarrer can
        /// navigate once it finishes.
        /// </summary>
        private bool _demande = false;
        private bool _serveur = false;  // vrai: page envoyée par le serveur (volet en ligne)
        /// <summary>
        /// Empty means no page is trusted: navigation is limited to data: pages, the microphone is
        /// denied and only "reessayer" messages are acted on.
        /// </summary>
        private string _base = "";      // adresse de base des pages du volet
        private bool _francais = true;  // langue des messages affichés par l'hôte

        public VoletHote()
        {
            // Same colour as the retry page background (#F5F0E6), and it is reused as the
            // browser's default background.
            BackColor = Color.FromArgb(245, 240, 230);
        }

        private static string Dossier()
        {
            // Converts the assembly's CodeBase URI to a local path and takes its folder; Demarrer
            // finds the WebView2 loader folders under it.
            return Path.GetDirectoryName(new Uri(typeof(VoletHote).Assembly.CodeBase).LocalPath);
        }

        // La liaison: le port ou l'adresse sous lesquels l'application écoute,
        // et le jeton du volet. Une variable d'environnement peut désigner un
        // autre fichier que celui du profil.
        private Dictionary<string, string> LireLiaison()
        {
            // Each line is split at its first '=': "port=5123" gives key "port" and value "5123".
            // Any later '=' stays in the value, lines with no '=' or starting with '=' are
            // skipped, and a repeated key keeps its last value.
            var res = new Dictionary<string, string>();
            string f = Environment.GetEnvironmentVariable(_serveur ? "GARDETOR_BIB_LIAISON_SRV" : "GARDETOR_BIB_LIAISON");
            if (string.IsNullOrEmpty(f))
                f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                 _serveur ? "gardetor-bibliography-serveur" : "gardetor-bibliography", "liaison-word.txt");
            // An unreadable or missing file leaves the dictionary empty, and Naviguer then shows
            // the retry page.
            try
            {
                foreach (string l in File.ReadAllLines(f))
                {
                    int i = l.IndexOf('=');
                    if (i > 0) res[l.Substring(0, i)] = l.Substring(i + 1);
                }
            }
            catch { }
            return res;
        }

        /// <summary>
        /// Sets the mode before any navigation, because LireLiaison and Naviguer read _serveur to
        /// choose the file and build the address.
        /// </summary>
        internal void Ouvrir(bool serveur)
        {
            _demande = true;
            _serveur = serveur;
            if (_vue == null)
            {
                // Not awaited; Demarrer reports its own failures by replacing the pane content.
                Demarrer();
                return;
            }
            // If the browser is still starting, _demande already makes Demarrer navigate when it
            // is ready.
            if (_pret) Naviguer();
        }

        // Le visage du navigateur: ni outils de développement, ni barre d'état,
        // ni objet de l'hôte, ni remplissage automatique.
        private void Configurer(CoreWebView2 w)
        {
            w.Settings.AreDevToolsEnabled = false;
            w.Settings.IsStatusBarEnabled = false;
            w.Settings.AreHostObjectsAllowed = false;     // jamais d'objet de l'hôte dans la page
            w.Settings.IsGeneralAutofillEnabled = false;
            w.Settings.IsPasswordAutosaveEnabled = false;
            // Cancels any navigation that is not a data:text/html page or an address under _base.
            w.NavigationStarting += (s, e) => { if (!AdresseSure(e.Uri)) e.Cancel = true; };
            // Marked handled with no window supplied, so pop-ups never open.
            w.NewWindowRequested += (s, e) => { e.Handled = true; };
            // Seul le micro est accordé, et seulement à la page du volet;
            // toute autre permission est refusée.
            w.PermissionRequested += (s, e) =>
            {
                e.State = e.PermissionKind == CoreWebView2PermissionKind.Microphone && OrigineSure(e.Uri)
                        ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            };
            w.NavigationCompleted += (s, e) =>
            {
                // A cancelled navigation, such as one stopped by the handler above, does not
                // replace the page with the retry screen.
                if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                    AfficherAbsence();
            };
            w.WebMessageReceived += RecevoirMessage;
        }

        private async Task Demarrer()
        {
            try
            {
                // Without a Windows Forms context on this COM-hosted thread, the continuations
                // after the awaits below could resume off the UI thread that owns the controls.
                if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // Must be set before the environment is created; it picks the loader folder that
                // matches the process bitness.
                CoreWebView2Environment.SetLoaderDllFolderPath(Path.Combine(
                    Dossier(), Environment.Is64BitProcess ? "x64" : "x86"));
                _vue = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
                Controls.Add(_vue);
                string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                           "QualeLia", "volet-word");
                Directory.CreateDirectory(data);
                // A null browser folder means the installed runtime is used; if it is missing, the
                // first catch runs. The user data folder is created just before this.
                var env = await CoreWebView2Environment.CreateAsync(null, data);
                await _vue.EnsureCoreWebView2Async(env);
                Configurer(_vue.CoreWebView2);
                _pret = true;
                if (_demande) Naviguer();
            }
            catch (WebView2RuntimeNotFoundException)
            {
                Remplacer(_francais
                    ? "Le composant Microsoft Edge WebView2 manque sur cet ordinateur. Installez-le depuis le site de Microsoft, puis rouvrez Word."
                    : "The Microsoft Edge WebView2 component is missing on this computer. Install it from Microsoft's website, then reopen Word.");
            }
            catch (Exception e) { Remplacer(e.Message); }
        }

        /// <summary>
        /// Removes the browser too; after that _pret stays false, so later Ouvrir calls neither
        /// restart nor navigate.
        /// </summary>
        private void Remplacer(string texte)
        {
            Controls.Clear();
            Controls.Add(new Label { Text = texte, Dock = DockStyle.Fill,
                Padding = new Padding(16), Font = new Font("Segoe UI", 10f) });
        }

        // Même origine que la base des pages du volet.
        private bool OrigineSure(string u)
        {
            Uri a, b;
            // Compares scheme, host and port only, so any path on the pane's server qualifies.
            return _base != "" && Uri.TryCreate(u, UriKind.Absolute, out a)
                && Uri.TryCreate(_base, UriKind.Absolute, out b)
                && a.GetLeftPart(UriPartial.Authority) == b.GetLeftPart(UriPartial.Authority);
        }

        // Seules la page d'absence (data:text/html) et les pages sous la base
        // du volet sont suivies.
        private bool AdresseSure(string u)
        {
            // Needed so that the retry page from NavigateToString can load while _base is empty.
            if (u.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase)) return true;
            return _base != "" && u.StartsWith(_base, StringComparison.Ordinal);
        }

        private void Naviguer()
        {
            Dictionary<string, string> l = LireLiaison();
            string port; l.TryGetValue("port", out port);
            string volet; l.TryGetValue("volet", out volet);
            string url; l.TryGetValue("url", out url);
            // Only an explicit "en" switches to English; any other value gives French, and with no
            // key the language is left as it was.
            string langue; if (l.TryGetValue("langue", out langue)) _francais = langue != "en";
            string nouvelle;
            if (_serveur)
            {
                // Page venue du serveur, en http ou https, avec son jeton de volet.
                Uri u;
                // Server mode needs a token and an absolute http or https address. Only scheme and
                // authority are kept, so any path in "url" is discarded.
                if (string.IsNullOrEmpty(volet) || !Uri.TryCreate(url ?? "", UriKind.Absolute, out u)
                    || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) { AfficherAbsence(); return; }
                nouvelle = u.GetLeftPart(UriPartial.Authority) + "/volet/";
            }
            else
            {
                if (string.IsNullOrEmpty(port) || string.IsNullOrEmpty(volet)) { AfficherAbsence(); return; }
                // For example, port 5123 gives a loopback base ending in ":5123/volet/".
                nouvelle = "http://127.0.0.1:" + port + "/volet/";
            }
            // Skips reloading when the base is unchanged and the current page is already under it,
            // so a repeated Ouvrir keeps the page's state.
            if (nouvelle == _base && _vue.CoreWebView2.Source.StartsWith(_base, StringComparison.Ordinal)) return;
            _base = nouvelle;
            _vue.CoreWebView2.Navigate(_base + "?s=" + volet);
        }

        private void AfficherAbsence()
        {
            string titre = _serveur
                ? (_francais ? "QualeLia Serveur ne répond pas" : "QualeLia Server does not answer")
                : (_francais ? "QualeLia ne répond pas" : "QualeLia does not answer");
            string corps = _serveur
                ? (_francais ? "Vérifiez la connexion au serveur, ou reliez Word à nouveau depuis la page Word du serveur, puis cliquez ici." : "Check the connection to the server, or link Word again from the server's Word page, then click here.")
                : (_francais ? "Ouvrez l'application, puis cliquez ici." : "Open the application, then click here.");
            string bouton = _francais ? "Réessayer" : "Try again";
            // Clearing the base withdraws trust from the pane's origin while the retry page is
            // shown.
            _base = "";
            _vue.CoreWebView2.NavigateToString(
                "<!doctype html><meta charset=utf-8><body style=\"font:15px 'Segoe UI';background:#F5F0E6;"
                + "color:#0F302A;padding:24px\"><h3 style=\"font-family:Georgia\">" + titre + "</h3><p>" + corps
                + "</p><button style=\"padding:8px 14px\" onclick=\"chrome.webview.postMessage('reessayer')\">" + bouton + "</button>");
        }

        // Messages de la page. « reessayer » vient aussi de la page d'absence;
        // tous les autres ne sont suivis que s'ils viennent de la page du volet.
        private void RecevoirMessage(object s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string m;
            // A message that is not a string throws here and is ignored.
            try { m = e.TryGetWebMessageAsString(); }
            catch { return; }
            // Accepted from any source, since the retry page has a data: address and _base is
            // empty at that point.
            if (m == "reessayer") { BeginInvoke(new Action(Naviguer)); return; }
            if (_base == "" || !e.Source.StartsWith(_base, StringComparison.Ordinal)) return;
            // Each handler is deferred with BeginInvoke, so Word is called after the event handler
            // returns. The prefix lengths match the Substring offsets: "inserer:" and "montrer:"
            // are 8 characters, "italiques:" and "appliquer:" are 10.
            if (m != null && m.StartsWith("inserer:", StringComparison.Ordinal))
                BeginInvoke(new Action(() => Inserer(m.Substring(8))));
            if (m == "contexte")
                BeginInvoke(new Action(EnvoyerContexte));
            if (m == "bibliographie")
                BeginInvoke(new Action(InsererBibliographie));
            if (m == "relire")
                BeginInvoke(new Action(() => Macro("relire", "TexteRelecture")));
            if (m != null && m.StartsWith("italiques:", StringComparison.Ordinal))
                BeginInvoke(new Action(() => Macro("italiques", "ItaliquesManquants", m.Substring(10))));
            if (m != null && m.StartsWith("montrer:", StringComparison.Ordinal))
                BeginInvoke(new Action(() => Macro("montrer", "MontrerPassage", m.Substring(8))));
            if (m != null && m.StartsWith("appliquer:", StringComparison.Ordinal))
            {
                string[] a = m.Substring(10).Split('\u0001');
                if (a.Length == 3)
                    BeginInvoke(new Action(() => Macro("appliquer", "AppliquerCorrection", a[0], a[1], a[2])));
            }
        }

        // Les macros de Word sont appelées par liaison tardive (Application.Run).
        private void Macro(string type, string nom, params string[] args)
        {
            string res;
            try
            {
                // Callers pass 0, 1 or 3 arguments, and the default case assumes three.
                switch (args.Length)
                {
                    case 0:
                        res = (string)Connect.Word.Run(nom); break;
                    case 1:
                        res = (string)Connect.Word.Run(nom, args[0]); break;
                    default:
                        res = (string)Connect.Word.Run(nom, args[0], args[1], args[2]); break;
                }
            }
            catch (Exception e) { res = "erreur=" + e.Message; }
            Envoyer(type, res ?? "");
        }

        private void InsererBibliographie()
        {
            string res = "ok";
            // The macro's return value is ignored, so success is always reported as "ok".
            try { Connect.Word.Run("InsererBibliographie"); }
            catch (Exception e) { res = "erreur=" + e.Message; }
            Envoyer("bibliographie", res);
        }

        private void Inserer(string ticket)
        {
            string res;
            // In server mode the ticket is prefixed with "srv:" before it reaches the macro.
            try { res = (string)Connect.Word.Run("InsererParagrapheIA", (_serveur ? "srv:" : "") + ticket); }
            catch (Exception e) { res = "erreur=" + e.Message; }
            Envoyer("insertion", res ?? "");
        }

        private void EnvoyerContexte()
        {
            string c;
            try { c = (string)Connect.Word.Run("ContexteVolet"); }
            catch { c = ""; }
            Envoyer("contexte", c ?? "");
        }

        private void Envoyer(string type, string texte)
        {
            // The message is built by hand as {"type":…,"texte":…}; any failure to post is
            // dropped.
            try { _vue.CoreWebView2.PostWebMessageAsJson("{\"type\":" + Json(type) + ",\"texte\":" + Json(texte) + "}"); }
            catch { }
        }

        private static string Json(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 32 || c > 126) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
