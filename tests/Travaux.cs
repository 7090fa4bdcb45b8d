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
using Xunit;
using Word = Microsoft.Office.Interop.Word;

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

    private string Montrer() { return ((dynamic)_word.AddIn.Object).Montrer(); }

    private CustomTaskPane Volet => _word.Usine.Volets.Last();

    [Fact]
    public void Montrer_bascule_le_volet_de_la_fenetre_active()
    {
        Liaison("port=" + _port + "\nvolet=V1");
        Assert.Equal("", Montrer());
        Assert.Equal(("QualeLia", 2, 430, true), (Volet.Title, Volet.DockPosition, Volet.Width, Volet.Visible));
        Assert.Same(_word.ActiveWindow, Volet.Window);
        Assert.Equal("http://127.0.0.1:" + _port + "/volet/?s=V1", _word.ActiveWindow.Vue.CoreWebView2.Source);
        Assert.Equal(new[] { "/volet/?s=V1" }, _servies);

        Assert.Equal("", Montrer());
        Assert.False(Volet.Visible);
        // Le volet montré de nouveau rouvre la page : ici une liaison sans serveur.
        Liaison("port=" + PortLibre() + "\nvolet=V1");
        Assert.Equal("", Montrer());
        Assert.True(Volet.Visible);
        Assert.Contains("QualeLia ne répond pas", _word.ActiveWindow.Vue.Text);
        Assert.Single(_word.Usine.Volets);
    }
}
