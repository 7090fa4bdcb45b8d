// Les travaux de shared/JOBS.md, le complément chargé par le remplaçant de Word comme au démarrage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using QualeLia.Volet;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

/// <summary>
/// xUnit builds a new instance for each test and disposes it afterwards, so every test gets its own
/// local HTTP server, free port, temporary link file and freshly loaded Word stub. The environment
/// variables are process-wide, so Dispose resets them to keep them from reaching the next test.
/// </summary>
public class Travaux : IDisposable
{
    private readonly HttpListener _serveur = new HttpListener();
    private readonly List<string> _servies = new List<string>();
    private readonly StringWriter _sortie = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    private readonly string _fichier = Path.GetTempFileName();
    private readonly int _port = PortLibre();
    private readonly Word.Application _word;

    public Travaux()
    {
        _serveur.Prefixes.Add("http://127.0.0.1:" + _port + "/");
        _serveur.Start();
        Task.Run(() =>
        {
            // The server answers every request, whatever its path, with the same page and records
            // the path in _servies under a lock. The loop ends only when GetContext throws, which
            // closing the listener in Dispose brings about.
            while (true)
            {
                HttpListenerContext c = _serveur.GetContext();
                lock (_servies) _servies.Add(c.Request.Url.PathAndQuery);
                byte[] page = Encoding.UTF8.GetBytes("<p>page du volet</p>");
                c.Response.OutputStream.Write(page, 0, page.Length);
                c.Response.Close();
            }
        });
        Console.SetOut(_sortie);
        _word = Word.Application.Demarrer();
    }

    public void Dispose()
    {
        _word.Quitter();
        Console.SetOut(_console);
        _serveur.Close();
        File.Delete(_fichier);
        foreach (string v in new[] { "GARDETOR_BIB_LIAISON", "GARDETOR_BIB_LIAISON_SRV", "WEBVIEW2_ABSENT" })
            Environment.SetEnvironmentVariable(v, null);
    }

    private static int PortLibre()
    {
        // Port 0 lets the system pick a free loopback port. The listener is stopped at once, which
        // leaves the port free; tests also use such a port as one where nothing answers.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private void Liaison(string lignes, bool serveur = false)
    {
        File.WriteAllText(_fichier, lignes);
        Environment.SetEnvironmentVariable(serveur ? "GARDETOR_BIB_LIAISON_SRV" : "GARDETOR_BIB_LIAISON", _fichier);
    }

    private string Montrer(bool serveur = false)
    {
        dynamic service = _word.AddIn.Object;
        return serveur ? service.MontrerServeur() : service.Montrer();
    }

    private CustomTaskPane Volet => _word.Usine.Volets.Last();
    private WebView2 Vue => _word.ActiveWindow.Vue;
    private string Page(int port) => "http://127.0.0.1:" + port + "/volet/?s=V1";

    // La page du volet actif poste un message ; les appels à Word suivent (BeginInvoke).
    private void Poste(string message)
    {
        Vue.CoreWebView2.PagePoste(message);
        // This runs the queued BeginInvoke work, so that replies reach the captured output before
        // the test reads it.
        Application.DoEvents();
    }

    // Ce que la page a reçu.
    private string[] Recu()
    {
        // This keeps the lines the WebView2 stub writes for PostWebMessageAsJson. It drops the
        // 8-character prefix "page <- " and the \r left by \r\n line ends, so page <- {"a":1}
        // gives {"a":1}.
        return _sortie.ToString().Split('\n').Where(l => l.StartsWith("page <- ")).Select(l => l.Substring(8).TrimEnd('\r')).ToArray();
    }

    private string[] Reponses(params string[] typesTextes)
    {
        // This pairs its arguments as type and text: ("relire", "X") gives
        // {"type":"relire","texte":"X"}. Texts go in as written, so callers pass them already
        // escaped, and the integer division drops an odd last argument.
        return Enumerable.Range(0, typesTextes.Length / 2)
            .Select(i => "{\"type\":\"" + typesTextes[2 * i] + "\",\"texte\":\"" + typesTextes[2 * i + 1] + "\"}").ToArray();
    }

    [Fact]
    public void Le_complement_se_charge_puis_oublie_l_usine()
    {
        Assert.IsType<Service>(_word.AddIn.Object);
        _word.Quitter();
        Assert.Equal("usine de volets indisponible", Montrer());
    }

    [Fact]
    public void Montrer_bascule_le_volet_de_la_fenetre_active()
    {
        Liaison("port=" + _port + "\nvolet=V1");
        Assert.Equal("", Montrer());
        // DockPosition 2 maps to DockStyle.Right in the Word stub.
        Assert.Equal(("QualeLia", 2, 430, true), (Volet.Title, Volet.DockPosition, Volet.Width, Volet.Visible));
        Assert.Same(_word.ActiveWindow, Volet.Window);
        Assert.Equal(Page(_port), Vue.CoreWebView2.Source);
        Assert.Equal(new[] { "/volet/?s=V1" }, _servies);

        Assert.Equal("", Montrer());
        Assert.False(Volet.Visible);
        // Le volet montré de nouveau rouvre la page : ici une liaison sans serveur.
        Liaison("port=" + PortLibre() + "\nvolet=V1");
        Assert.Equal("", Montrer());
        Assert.True(Volet.Visible);
        Assert.Contains("QualeLia ne répond pas", Vue.Text);
        Assert.Single(_word.Usine.Volets);
    }

    [Fact]
    public void Chaque_fenetre_a_son_volet_et_celui_d_une_fenetre_fermee_est_supprime()
    {
        Liaison("port=" + _port + "\nvolet=V1");
        Word.Window premiere = _word.ActiveWindow;
        Montrer();
        Word.Window seconde = _word.Nouveau();
        Assert.Equal("", Montrer());
        Assert.Equal(2, _word.Usine.Volets.Count);
        Assert.Same(seconde, Volet.Window);
        // Closing the second window removes its pane. The next Montrer then acts on the first
        // window's pane, which was shown and is now hidden, and Single confirms that only one pane
        // remains.
        seconde.Close();
        Assert.Equal("", Montrer());
        Assert.False(Assert.Single(_word.Usine.Volets).Visible);
        premiere.Close();
        Assert.Equal("aucun document", Montrer());
    }

    [Fact]
    public void MontrerServeur_ouvre_l_origine_du_serveur()
    {
        // Only the origin of the server URL is kept; its path /compte/word?x=1 does not appear in
        // the page opened.
        Liaison("url=http://127.0.0.1:" + _port + "/compte/word?x=1\nvolet=V1", true);
        Assert.Equal("", Montrer(true));
        Assert.Equal(Page(_port), Vue.CoreWebView2.Source);
        Poste("inserer:T1");
        Assert.Equal(Reponses("insertion", "InsererParagrapheIA(srv:T1)"), Recu());
        Montrer(true);
        Liaison("url=ftp://127.0.0.1:" + _port + "/\nvolet=V1", true);
        Montrer(true);
        Assert.Contains("QualeLia Serveur ne répond pas", Vue.Text);
    }

    [Fact]
    public void La_liaison_est_lue_ligne_a_ligne_et_la_page_n_est_pas_rechargee()
    {
        // Lines are read in order and a later key replaces an earlier one: port=1 gives way to the
        // real port, and volet=X gives way to a=b, which is split only at its first =. The line
        // without = is skipped.
        Liaison("volet=X\nport=1\nsans egal\nport=" + _port + "\nvolet=a=b");
        Montrer();
        Montrer();
        Montrer();
        // Show, hide and show again cost one request only, because the page is not loaded again
        // while the link is unchanged.
        Assert.Equal(new[] { "/volet/?s=a=b" }, _servies);
    }

    [Fact]
    public void Sans_reponse_le_volet_montre_la_page_d_absence_puis_reessaie()
    {
        int mort = PortLibre();
        Liaison("port=" + mort + "\nvolet=V1");
        Montrer();
        Assert.Contains("QualeLia ne répond pas", Vue.Text);
        // La page d'absence est hors de la base : ses messages sont ignorés, sauf « reessayer ».
        Poste("contexte");
        Assert.Empty(Recu());
        // Retrying rereads the link file, so langue=en switches the absence page to English while
        // the port still does not answer.
        Liaison("port=" + mort + "\nvolet=V1\nlangue=en");
        Poste("reessayer");
        Assert.Contains("QualeLia does not answer", Vue.Text);
        Liaison("port=" + _port + "\nvolet=V1");
        Poste("reessayer");
        Assert.Equal(Page(_port), Vue.CoreWebView2.Source);
    }

    [Fact]
    public void Le_navigateur_reste_sur_les_pages_du_volet()
    {
        Liaison("port=" + _port + "\nvolet=V1");
        Montrer();
        CoreWebView2 w = Vue.CoreWebView2;
        CoreWebView2Settings r = w.Settings;
        Assert.False(r.AreDevToolsEnabled || r.IsStatusBarEnabled || r.AreHostObjectsAllowed || r.IsGeneralAutofillEnabled || r.IsPasswordAutosaveEnabled);
        // The navigation is cancelled: Source stays on the pane page and the server sees no new
        // request.
        w.Navigate("http://127.0.0.1:" + _port + "/ailleurs/");
        Assert.Equal(Page(_port), w.Source);
        Assert.Equal(new[] { "/volet/?s=V1" }, _servies);
        string origine = "http://127.0.0.1:" + _port;
        // The microphone is granted to the pane's own origin and denied to another port, and the
        // camera is denied even on the pane's origin.
        Assert.Equal(CoreWebView2PermissionState.Allow, w.PageDemandePermission(CoreWebView2PermissionKind.Microphone, origine + "/volet/"));
        Assert.Equal(CoreWebView2PermissionState.Deny, w.PageDemandePermission(CoreWebView2PermissionKind.Microphone, "http://127.0.0.1:" + PortLibre() + "/"));
        Assert.Equal(CoreWebView2PermissionState.Deny, w.PageDemandePermission(CoreWebView2PermissionKind.Camera, origine + "/volet/"));
        Assert.True(w.PageOuvreFenetre(origine + "/volet/"));
    }

    [Fact]
    public void Les_messages_de_la_page_appellent_les_macros()
    {
        Liaison("port=" + _port + "\nvolet=V1");
        Montrer();
        foreach (string m in new[] { "inserer:T1", "contexte", "bibliographie", "relire", "italiques:I \"é\"",
                                     "montrer:M", "appliquer:a\u0001b\u0001c", "appliquer:a\u0001b" })
            Poste(m);
        Assert.Equal(Reponses("insertion", "InsererParagrapheIA(T1)", "contexte", "ContexteVolet()",
            "bibliographie", "ok", "relire", "TexteRelecture()", "italiques", "ItaliquesManquants(I \\\"\\u00e9\\\")",
            "montrer", "MontrerPassage(M)", "appliquer", "AppliquerCorrection(a, b, c)"), Recu());
    }

    [Fact]
    public void Une_macro_absente_du_modele_repond_erreur()
    {
        Liaison("port=" + _port + "\nvolet=V1");
        Montrer();
        // With the template emptied, every Run in the Word stub throws a COMException, whose
        // message the replies carry after erreur=. The exception is contexte, which is expected to
        // answer with empty text.
        _word.Modele.Clear();
        foreach (string m in new[] { "inserer:T1", "contexte", "bibliographie", "relire" })
            Poste(m);
        Assert.Equal(Reponses("insertion", "erreur=Macro introuvable : InsererParagrapheIA", "contexte", "",
            "bibliographie", "erreur=Macro introuvable : InsererBibliographie",
            "relire", "erreur=Macro introuvable : TexteRelecture"), Recu());
    }

    [Fact]
    public void Sans_WebView2_le_volet_le_dit()
    {
        Environment.SetEnvironmentVariable("WEBVIEW2_ABSENT", "1");
        Assert.Equal("", Montrer());
        Assert.StartsWith("Le composant Microsoft Edge WebView2 manque", Volet.ContentControl.Controls[0].Text);
    }
}
