// Remplaçant de Word et des volets de tâches d'Office : il charge le complément comme
// Word d'après son inscription, lui remet l'usine de volets, et prend sur l'entrée
// standard, une commande par ligne, les clics de l'utilisateur.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Web.WebView2.WinForms;
using QualeLia.Volet;

namespace Microsoft.Office.Interop.Word
{
    // Chaque document est une fenêtre.
    public class Window : Form
    {
        public int Hwnd => Handle.ToInt32();
        // Le navigateur du volet de la fenêtre.
        public WebView2 Vue => Controls.OfType<Control>().SelectMany(c => c.Controls.OfType<WebView2>()).FirstOrDefault();
    }

    public class Application
    {
        // Le modèle du document : les macros que le complément appelle.
        public readonly List<string> Modele = new List<string> { "InsererParagrapheIA", "ContexteVolet",
            "InsererBibliographie", "TexteRelecture", "ItaliquesManquants", "MontrerPassage", "AppliquerCorrection" };
        public readonly List<Window> Documents = new List<Window>();
        /// <summary>
        /// This returns the window opened last, not the focused one, and null once none is left.
        /// Word returns the window with focus and throws a COMException when no document is open.
        /// </summary>
        public Window ActiveWindow => Documents.LastOrDefault();
        public readonly COMAddIn AddIn = new COMAddIn();
        public readonly CTPFactory Usine = new CTPFactory();
        private IDTExtensibility2 _complement;

        // Les macros du modèle ne font pas partie du projet : la réponse reprend l'appel.
        public string Run(string MacroName, params object[] args)
        {
            if (!Modele.Contains(MacroName)) throw new COMException("Macro introuvable : " + MacroName);
            string appel = MacroName + "(" + string.Join(", ", args) + ")";
            Console.WriteLine("macro " + appel);
            return appel;
        }

        public Window Nouveau()
        {
            var f = new Window { Text = "Document" + (Documents.Count + 1), Width = 1000, Height = 700 };
            Documents.Add(f);
            f.FormClosed += (s, e) => Documents.Remove(f);
            f.Show();
            return f;
        }

        // Ce que CreateObject trouve d'après l'inscription du complément.
        internal static Type Inscrit(string progId)
        {
            return Assembly.Load("QualeLia.Volet").GetTypes().First(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == progId);
        }

        // Le chargement du complément, au démarrage de Word avec un document ouvert.
        public static Application Demarrer()
        {
            var word = new Application();
            word.Nouveau();
            word._complement = (IDTExtensibility2)Activator.CreateInstance(Inscrit("QualeLia.Volet"));
            Array custom = new object[0];
            word._complement.OnConnection(word, 1, word.AddIn, ref custom);
            ((ICustomTaskPaneConsumer)word._complement).CTPFactoryAvailable(word.Usine);
            word._complement.OnStartupComplete(ref custom);
            return word;
        }

        public void Quitter()
        {
            Array custom = new object[0];
            _complement.OnBeginShutdown(ref custom);
            _complement.OnDisconnection(0, ref custom);
            foreach (Window f in Documents.ToArray()) f.Close();
        }

        public void Commande(string ligne)
        {
            dynamic service = AddIn.Object;
            if (ligne == "montrer") Console.WriteLine("Montrer() = \"" + service.Montrer() + "\"");
            else if (ligne == "serveur") Console.WriteLine("MontrerServeur() = \"" + service.MontrerServeur() + "\"");
            else if (ligne == "nouveau") Nouveau();
            else if (ligne == "fermer") ActiveWindow?.Close();
            else if (ligne.StartsWith("page ")) ActiveWindow?.Vue?.CoreWebView2.PagePoste(ligne.Substring(5));
            else Console.WriteLine("commandes : montrer, serveur, nouveau, fermer, page MESSAGE");
        }

        [STAThread]
        static void Main()
        {
            var ui = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ui);
            Application word = Demarrer();
            new Thread(() =>
            {
                for (string l; (l = Console.ReadLine()) != null;)
                    ui.Send(_ => word.Commande(l), null);
                ui.Send(_ => { word.Quitter(); System.Windows.Forms.Application.ExitThread(); }, null);
            }) { IsBackground = true }.Start();
            System.Windows.Forms.Application.Run();
        }
    }
}

namespace Microsoft.Office.Core
{
    using Microsoft.Office.Interop.Word;

    public class COMAddIn
    {
        public object Object { get; set; }
    }

    public class CTPFactory : ICTPFactory
    {
        // Les volets qui existent, dans l'ordre de création.
        public readonly List<CustomTaskPane> Volets = new List<CustomTaskPane>();

        public object CreateCTP(string ctpAxId, string ctpTitle, object ctpParentWindow)
        {
            var volet = new CustomTaskPane(this, (Control)Activator.CreateInstance(Application.Inscrit(ctpAxId)), ctpTitle, (Window)ctpParentWindow);
            Volets.Add(volet);
            return volet;
        }
    }

    public class CustomTaskPane
    {
        private readonly CTPFactory _usine;
        private readonly Window _fenetre;
        private int _position;
        private bool _visible;

        internal CustomTaskPane(CTPFactory usine, Control contenu, string titre, Window fenetre)
        {
            _usine = usine;
            ContentControl = contenu;
            Title = titre;
            _fenetre = fenetre;
            contenu.Visible = false;
            fenetre.Controls.Add(contenu);
        }

        public Control ContentControl { get; }
        public string Title { get; }
        public bool Visible { get => _visible; set => ContentControl.Visible = _visible = value; }
        public int Width { get => ContentControl.Width; set => ContentControl.Width = value; }
        public int DockPosition
        {
            get => _position;
            set { _position = value; ContentControl.Dock = new[] { DockStyle.Left, DockStyle.Top, DockStyle.Right, DockStyle.Bottom, DockStyle.None }[value]; }
        }
        // Comme chez Office, lève une fois sa fenêtre fermée.
        public Window Window => _fenetre.IsDisposed ? throw new COMException("La fenêtre du volet est fermée.") : _fenetre;

        public void Delete()
        {
            _usine.Volets.Remove(this);
            ContentControl.Dispose();
        }
    }
}
