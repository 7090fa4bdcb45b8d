// Remplaçant du contrôle WebView2 (paquet Microsoft.Web.WebView2) : mêmes signatures,
// limitées à ce que VoletHote appelle. Il charge les pages en HTTP mais n'exécute aucun
// script ; les membres « Page… » font ce que ferait le script de la page. Ses événements
// sont levés sur le fil de l'appelant, et il écrit sur la sortie standard ce que la
// page reçoit et chaque navigation.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException() : base("WebView2 runtime not found") { }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// This stub does nothing here. The real method sets the folder from which
        /// WebView2Loader.dll is loaded.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath) { }

        // WEBVIEW2_ABSENT fait de cet ordinateur un ordinateur sans le moteur.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (Environment.GetEnvironmentVariable("WEBVIEW2_ABSENT") != null) throw new WebView2RuntimeNotFoundException();
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public enum CoreWebView2PermissionKind { UnknownPermission = 0, Microphone = 1, Camera = 2 }
    public enum CoreWebView2PermissionState { Default = 0, Allow = 1, Deny = 2 }
    public enum CoreWebView2WebErrorStatus { Unknown = 0, CannotConnect = 12, OperationCanceled = 14 }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string Message;
        public string Source { get; internal set; }
        public string TryGetWebMessageAsString() { return Message; }
    }

    public class CoreWebView2
    {
        private readonly Control _vue;
        internal CoreWebView2(Control vue) { _vue = vue; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// This loads synchronously and raises NavigationStarting and NavigationCompleted before
        /// returning. The real Navigate returns at once and raises them later.
        /// </summary>
        public void Navigate(string uri) { Charger(uri, uri, () => Lire(uri)); }

        public void NavigateToString(string htmlContent)
        {
            Charger("data:text/html;charset=utf-8," + Uri.EscapeDataString(htmlContent), "data:text/html " + htmlContent, () => htmlContent);
        }

        public void PostWebMessageAsJson(string webMessageAsJson) { Console.WriteLine("page <- " + webMessageAsJson); }

        // Ce que fait le script de la page : poster un message, demander une permission,
        // ouvrir une fenêtre (vrai si l'hôte l'a prise en charge).
        public void PagePoste(string message)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, Message = message });
        }

        public CoreWebView2PermissionState PageDemandePermission(CoreWebView2PermissionKind kind, string uri)
        {
            var e = new CoreWebView2PermissionRequestedEventArgs { PermissionKind = kind, Uri = uri };
            PermissionRequested?.Invoke(this, e);
            return e.State;
        }

        public bool PageOuvreFenetre(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, e);
            return e.Handled;
        }

        private static string Lire(string uri)
        {
            var req = (HttpWebRequest)WebRequest.Create(uri);
            req.Proxy = null;
            req.Timeout = 5000;
            using (var rep = req.GetResponse())  // lève pour une réponse hors 2xx
            using (var r = new StreamReader(rep.GetResponseStream()))
                return r.ReadToEnd();
        }

        private void Charger(string uri, string nom, Func<string> lire)
        {
            var debut = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, debut);
            var fin = new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled };
            if (!debut.Cancel)
            {
                try
                {
                    string html = lire();
                    Source = uri;
                    _vue.Text = html;
                    _vue.Invalidate();
                    fin.IsSuccess = true;
                    fin.WebErrorStatus = CoreWebView2WebErrorStatus.Unknown;
                }
                catch (WebException e)
                {
                    fin.WebErrorStatus = e.Response != null ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.CannotConnect;
                }
            }
            Console.WriteLine("navigation " + nom + " : " + (fin.IsSuccess ? "chargée" : debut.Cancel ? "refusée" : "échec"));
            NavigationCompleted?.Invoke(this, fin);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    // Le contrôle montre le HTML de la page chargée, en texte.
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; } = Color.White;
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// This ignores the environment argument and creates the core at once, and it never fails.
        /// The real control builds the core from the given environment, or a default one, and
        /// throws WebView2RuntimeNotFoundException when the runtime is missing.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
        }
    }
}
