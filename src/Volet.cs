/*
 * Implements a Word COM add-in that shows or hides one custom task pane per Word window.
 * OnConnection stores the Word application and publishes a Service whose two methods call Basculer
 * with a flag. Word supplies the pane factory through CTPFactoryAvailable, and Basculer needs it
 * plus at least one open document. Panes are kept by window handle and pruned when their window is
 * gone. Failures come back as the exception message, and success as an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace QualeLia.Volet
{
    [ComVisible(true), Guid("7C1E4F0A-52B6-4D3B-9A44-3B8A6E1D2F01"), ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class Service
    {
        private readonly Connect _c;
        internal Service(Connect c) { _c = c; }
        public string Montrer() { return _c.Basculer(false); }
        public string MontrerServeur() { return _c.Basculer(true); }
    }

    [ComVisible(true), Guid("7C1E4F0A-52B6-4D3B-9A44-3B8A6E1D2F02"),
     ProgId("QualeLia.Volet"), ClassInterface(ClassInterfaceType.None)]
    public class Connect : IDTExtensibility2, ICustomTaskPaneConsumer
    {
        internal static dynamic Word;

        /// <summary>Charge les bibliothèques dépendantes depuis le dossier du complément.</summary>
        static Connect()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (s, a) =>
            {
                string nom = new AssemblyName(a.Name).Name + ".dll";
                // The DLL is looked up next to this add-in's own assembly, whose folder comes from
                // CodeBase; returning null leaves the load to fail normally.
                string chemin = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Connect).Assembly.CodeBase).LocalPath), nom);
                if (!File.Exists(chemin)) return null;
                return Assembly.LoadFrom(chemin);
            };
        }

        public void OnConnection(object application, int connectMode, object addInInst, ref Array custom)
        {
            Word = application;
            // Setting the add-in instance's Object property lets COM callers reach the Service and
            // its two toggle methods.
            addInInst.GetType().InvokeMember("Object", BindingFlags.SetProperty, null, addInInst, new object[] { new Service(this) });
        }
        /// <summary>
        /// Dropping the factory makes later Basculer calls report it unavailable.
        /// </summary>
        public void OnDisconnection(int removeMode, ref Array custom) { _volets.Clear(); _usine = null; Word = null; }
        public void OnAddInsUpdate(ref Array custom) { }
        public void OnStartupComplete(ref Array custom) {  }
        public void OnBeginShutdown(ref Array custom) { }

        private ICTPFactory _usine;
        /// <summary>Remise de l'usine hôte (ICustomTaskPaneConsumer) : c'est l'API correcte pour les volets.</summary>
        public void CTPFactoryAvailable(ICTPFactory factory) { _usine = factory; }

        /// <summary>ProgID de l'hôte du volet.</summary>
        public const string PROGID_HOTE = "QualeLia.VoletHote";

        /// <summary>
        /// Keyed by the Word window handle, so each window gets at most one pane.
        /// </summary>
        private readonly Dictionary<long, dynamic> _volets = new Dictionary<long, dynamic>();

        internal string Basculer(bool serveur)
        {
            try
            {
                if (_usine == null) return "usine de volets indisponible";
				// Un volet par fenêtre Word : on l'ouvre/ferme depuis la fenêtre active
				if ((int)Word.Documents.Count == 0) return "aucun document";
				// Pruning before the lookup keeps an entry whose window has closed from being
				// toggled instead of a new pane being created.
				RetirerVoletsFermes();
				dynamic fenetre = Word.ActiveWindow;
				long clé = (long)fenetre.Hwnd;
				dynamic volet;
				if (_volets.TryGetValue(clé, out volet))
				{
					// Ouvrir runs only when the pane goes from hidden to shown; hiding it leaves
					// its content untouched.
					bool visible = volet.Visible;
					volet.Visible = !visible;
					if (!visible)
						((VoletHote)volet.ContentControl).Ouvrir(serveur);
					return "";
				}
				volet = _usine.CreateCTP(PROGID_HOTE, TitreVolet(), fenetre);
				volet.DockPosition = 2;                             // msoCTPDockPositionRight
				volet.Width = 430;
				volet.Visible = true;
				_volets[clé] = volet;
				((VoletHote)volet.ContentControl).Ouvrir(serveur);
				return "";
            }
            catch (Exception e) { return e.Message; }
        }

		/// <summary>Retire les volets rattachés à des fenêtres Word déjà fermées.</summary>
		private void RetirerVoletsFermes()
		{
			// The keys are copied because removing entries while enumerating the dictionary itself
			// would throw.
			foreach (long clé in new List<long>(_volets.Keys))
			{
				try
				{
					// La propriété Window d'un volet fermé lève : c'est notre détection
					_ = _volets[clé].Window.Hwnd;
				}
				catch
				{
					// A failed Delete is ignored, and the entry is removed either way.
					try { _volets[clé].Delete(); } catch { }
					_volets.Remove(clé);
				}
			}
		}

		/// <summary>Titre du volet : le nom de l'application.</summary>
		internal static string TitreVolet() { return "QualeLia"; }
	}
}
