// Stand-in for the phone's screen: renders the shown pages as text (as Android's renderers would show them) and holds the open dialogs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Xamarin.Forms.Internals;
using zaldator;

namespace HostAndroid
{
    /// <summary>
    /// Una cosa que es veu a la pantalla: un control, una fila d'una llista, un polígon d'un mapa...
    /// </summary>
    public class Visible
    {
        public object objecte;   // l'Element, la ToolbarItem, la Cell o el Polygon
        public string nom;       // x:Name (el camp que el guarda), si en té
        public string text;      // el text pel qual l'usuari el reconeix
        public string linia;     // com es veu (null: es veu dins una altra línia)
        public object llista;    // per a les files: la ListView o TableView
        public int grup, fila;   // per a les files: grup i posició dins el grup
    }

    /// <summary>
    /// Un diàleg obert (DisplayAlert, DisplayActionSheet, DisplayPromptAsync) que espera la resposta de l'usuari.
    /// </summary>
    public class Dialeg
    {
        public string titol, missatge, placeholder;
        public List<string> botons;
        public Func<string, bool> respon;   // false si la resposta no és cap dels botons
        public Action cancela;              // el botó enrere del telèfon
    }

    public class Pantalla
    {
        static readonly ConcurrentQueue<string> avisos = new ConcurrentQueue<string>();

        // Una línia que el telèfon mostra un moment (s'imprimeix amb la pantalla següent).
        public static void Avisa(string text) => avisos.Enqueue(text);

        public readonly List<Dialeg> dialegs = new List<Dialeg>();
        public bool segonPla;   // l'app és en segon pla (enrere a l'arrel, o l'ordre sleep)
        List<Page> mostrades = new List<Page>();
        readonly Dictionary<object, string> noms = new Dictionary<object, string>();
        readonly HashSet<object> escanejats = new HashSet<object>();

        public Pantalla()
        {
            // On Android the platform answers this message with a native AlertDialog; here the
            // dialog is only added to dialegs, so the task that DisplayAlert awaits stays pending
            // until respon or cancela is called.
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (p, a) => Obre(new Dialeg
            {
                titol = a.Title, missatge = a.Message,
                botons = new[] { a.Cancel, a.Accept }.Where(b => b != null).ToList(),
                respon = r =>
                {
                    // Button texts match ignoring case and outer spaces, and "ok" stands for
                    // Accept when there is one; with only a Cancel button, as in
                    // DisplayAlert(title, message, "Tanca"), both "ok" and "Tanca" reach the
                    // second branch and give false.
                    if (Igual(r, a.Accept) || (a.Accept != null && Igual(r, "ok")))
                        a.SetResult(true);
                    else if (Igual(r, a.Cancel) || Igual(r, "ok") || Igual(r, "cancel"))
                        a.SetResult(false);
                    else
                        return false;
                    return true;
                },
                cancela = () => a.SetResult(false),
            }));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (p, a) =>
            {
                var botons = new[] { a.Destruction }.Concat(a.Buttons ?? new string[0]).Concat(new[] { a.Cancel }).Where(b => b != null).ToList();
                Obre(new Dialeg
                {
                    titol = a.Title, botons = botons,
                    respon = r =>
                    {
                        // An exact match wins over a case-insensitive one, and "cancel" picks the
                        // Cancel button whatever its text; any other reply returns false without
                        // setting a result.
                        string boto = botons.FirstOrDefault(b => b == r) ?? botons.FirstOrDefault(b => Igual(b, r))
                            ?? (Igual(r, "cancel") ? a.Cancel : null);
                        if (boto == null)
                            return false;
                        a.SetResult(boto);
                        return true;
                    },
                    cancela = () => a.SetResult(null),
                });
            });
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (p, a) => Obre(new Dialeg
            {
                titol = a.Title, missatge = a.Message, placeholder = a.Placeholder,
                botons = new List<string> { a.Cancel, a.Accept },
                // La resposta és el text escrit i el botó d'acceptar; el text del botó de cancel·lar el cancel·la.
                respon = r =>
                {
                    // Every reply except the Cancel text becomes the typed text, so replying with
                    // the Accept button's text returns that text, and an empty reply gives
                    // InitialValue; MaxLength and Keyboard are ignored here, while Android's
                    // prompt applies them to its input field.
                    a.SetResult(Igual(r, a.Cancel) ? null : r == "" ? a.InitialValue : r);
                    return true;
                },
                cancela = () => a.SetResult(null),
            }));
        }

        // El diàleg es mostra al fil principal, encara que l'hagin demanat des d'un altre fil.
        void Obre(Dialeg d) => Device.BeginInvokeOnMainThread(() => dialegs.Add(d));

        public static bool Igual(string a, string b) => a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

        // Les pàgines que es veuen, de fora cap endins: l'arrel (la darrera modal o MainPage), la pàgina
        // actual de cada contenidor, i el popup de dalt.
        public static List<Page> PaginesVisibles()
        {
            var pagines = new List<Page>();
            var main = Application.Current?.MainPage;
            for (Page p = main?.Navigation.ModalStack.LastOrDefault() ?? main; p != null; p = (p as IPageContainer<Page>)?.CurrentPage)
                pagines.Add(p);
            if (PopupNavigation.PopupStack.Count > 0)
                pagines.Add(PopupNavigation.PopupStack.Last());
            return pagines;
        }

        /// <summary>
        /// Fa el que farien els renderers: habilita i col·loca les pàgines que es veuen i els seus controls,
        /// i envia Disappearing a les que han deixat de veure's i Appearing a les noves. Retorna si hi ha hagut canvi.
        /// </summary>
        public bool Renderitza()
        {
            // In the background nothing is laid out and no Appearing or Disappearing is sent, so
            // pages that changed meanwhile get their events on the first call after segonPla is
            // cleared.
            if (segonPla)
                return false;
            var ara = PaginesVisibles();
            var abans = mostrades;
            mostrades = ara;
            foreach (var p in Enumerable.Reverse(abans).Where(p => !ara.Contains(p)))
                p.SendDisappearing();
            var main = Application.Current?.MainPage;
            var arrels = new List<Page> { main }.Concat(main?.Navigation.ModalStack ?? new List<Page>()).Concat(PopupNavigation.PopupStack).Where(p => p != null);
            foreach (var arrel in arrels)
            {
                Habilita(arrel);
                // Each root is sized to the whole fixed 360×640 screen, including modals and
                // popups lying under the top one; a root already at that size is only re-laid out
                // through ForceLayout.
                if (arrel.Bounds.Size != Plataforma.MidaPantalla)
                    arrel.Layout(new Rectangle(Point.Zero, Plataforma.MidaPantalla));
                else
                    arrel.ForceLayout();
            }
            foreach (var p in ara.Where(p => !abans.Contains(p)))
                p.SendAppearing();
            return !ara.SequenceEqual(abans);
        }

        static void Habilita(Element e)
        {
            if (e is VisualElement ve)
                ve.IsPlatformEnabled = true;
            foreach (var fill in ((IElementController)e).LogicalChildren.ToList())
                Habilita(fill);
        }

        /// <summary>
        /// El que hi ha a la pantalla, de dalt a baix: la barra de títol, els controls de la pàgina, el popup.
        /// </summary>
        public List<Visible> Elements()
        {
            var v = new List<Visible>();
            var pagines = PaginesVisibles();
            var popup = pagines.LastOrDefault() as PopupPage;
            var pagina = pagines.LastOrDefault(p => !(p is PopupPage) && !(p is IPageContainer<Page>)) ?? pagines.LastOrDefault(p => !(p is PopupPage));
            if (pagina == null)
                return v;
            noms.Clear();
            escanejats.Clear();
            v.Add(new Visible { objecte = pagina, linia = "[" + pagina.GetType().Name + "]" + (pagina.IsBusy ? " (busy)" : "") });
            var navegacio = pagines.OfType<NavigationPage>().LastOrDefault();
            if (navegacio != null && NavigationPage.GetHasNavigationBar(pagina))
            {
                bool enrere = navegacio.Navigation.NavigationStack.Count > 1 && NavigationPage.GetHasBackButton(pagina);
                v.Add(new Visible { objecte = pagina, text = pagina.Title, linia = "== " + (enrere ? "< " : "") + pagina.Title + " ==" });
                if (enrere)
                    v.Add(new Visible { objecte = navegacio, text = "<" });
                // La barra mostra les ToolbarItems de la pàgina i dels seus contenidors.
                for (Element e = pagina; e is Page p; e = e.Parent)
                {
                    Noms(p);
                    foreach (var t in p.ToolbarItems)
                        v.Add(new Visible { objecte = t, nom = Nom(t), text = t.Text, linia = "toolbar: [" + t.Text + "]" + (t.IsEnabled ? "" : " (disabled)") });
                }
            }
            else if (!string.IsNullOrEmpty(pagina.Title))
                v.Add(new Visible { objecte = pagina, text = pagina.Title, linia = "== " + pagina.Title + " ==" });
            Recorre(pagina, v);
            if (popup != null)
            {
                v.Add(new Visible { objecte = popup, linia = "--- popup [" + popup.GetType().Name + "] ---" });
                Recorre(popup, v);
            }
            return v;
        }

        // Els camps dels objectes del programa (pàgines, vistes, i els seus BindingContext) donen nom als controls.
        void Noms(object o)
        {
            foreach (var obj in new[] { o, (o as BindableObject)?.BindingContext })
            {
                if (obj == null || obj.GetType().Assembly == typeof(Element).Assembly || !escanejats.Add(obj))
                    continue;
                for (var t = obj.GetType(); t != null && t.Assembly != typeof(Element).Assembly; t = t.BaseType)
                    foreach (var camp in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Element).IsAssignableFrom(camp.FieldType) && camp.GetValue(obj) is Element e && !noms.ContainsKey(e))
                            noms[e] = camp.Name.StartsWith("<") ? camp.Name.Substring(1, camp.Name.IndexOf('>') - 1) : camp.Name;
            }
        }

        string Nom(object o) => noms.TryGetValue(o, out var n) ? n : null;

        void Recorre(Element e, List<Visible> v)
        {
            // A view with Opacity 0 is left out of the listing, together with its children, as if
            // it were hidden, though on Android it still keeps its place in the layout.
            if (e is VisualElement ve && (!ve.IsVisible || ve.Opacity == 0))
                return;
            Noms(e);
            string nom = Nom(e);
            string etiqueta(string tipus, string valor, string id = null) => "[" + tipus + ((nom ?? id) != null ? " " + (nom ?? id) : "") + ": " + valor + "]"
                + (e is VisualElement x && !x.IsEnabled ? " (disabled)" : "");
            void afegeix(string text, string linia) => v.Add(new Visible { objecte = e, nom = nom, text = text, linia = linia });
            switch (e)
            {
                case Label l:
                    string t = TextLabel(l);
                    if (!string.IsNullOrEmpty(t))
                        afegeix(t, t);
                    return;
                case Button b:
                    afegeix(b.Text, etiqueta("button", b.Text));
                    return;
                case ImageButton ib:
                    afegeix(Fitxer(ib.Source), etiqueta("imagebutton", Fitxer(ib.Source)));
                    return;
                case Entry en:
                    afegeix(en.Placeholder, etiqueta("entry", ValorText(en.Text, en.Placeholder, en.IsPassword)));
                    return;
                case Editor ed:
                    afegeix(ed.Placeholder, etiqueta("editor", ValorText(ed.Text, ed.Placeholder, false)));
                    return;
                case Switch s:
                    afegeix(null, etiqueta("switch", s.IsToggled ? "on" : "off"));
                    return;
                case CheckBox c:
                    afegeix(null, etiqueta("check", c.IsChecked ? "on" : "off"));
                    return;
                case Picker p:
                    string triat = p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : "(" + p.Title + ")";
                    afegeix(p.Title, etiqueta("picker", triat, string.IsNullOrEmpty(p.Title) ? null : "\"" + p.Title + "\"") + " {" + string.Join(" / ", p.Items.Select((it, i) => (i + 1) + " " + it)) + "}");
                    return;
                case DatePicker d:
                    afegeix(null, etiqueta("date", d.Date.ToString("yyyy-MM-dd")));
                    return;
                case ProgressBar pb:
                    afegeix(null, etiqueta("progress", Math.Round(pb.Progress * 100) + "%"));
                    return;
                case ActivityIndicator ai:
                    if (ai.IsRunning)
                        afegeix(null, "[busy" + (nom != null ? " " + nom : "") + "]");
                    return;
                case Image im:
                    afegeix(Fitxer(im.Source), etiqueta("image", Fitxer(im.Source)));
                    return;
                case ListView lv:
                    afegeix(null, "[list" + (nom != null ? " " + nom : "") + "]" + (lv.IsRefreshing ? " (refreshing)" : ""));
                    Files(lv, nom, v);
                    return;
                case TableView tv:
                    afegeix(null, "[table" + (nom != null ? " " + nom : "") + "]");
                    Files(tv, nom, v);
                    return;
                case Map m:
                    afegeix(null, "[map" + (nom != null ? " " + nom : "") + "]");
                    int n = v.Count(x => x.objecte is Polygon);
                    foreach (var pol in m.Polygons)
                        v.Add(new Visible
                        {
                            objecte = pol, text = (pol.Tag as Lloc)?.nomAMostrar ?? pol.Tag?.ToString(),
                            linia = "  polygon " + ++n + ": " + ((pol.Tag as Lloc)?.nomAMostrar ?? pol.Tag?.ToString()) + (pol.IsClickable ? "" : " (not clickable)"),
                        });
                    return;
            }
            var fills = ((IElementController)e).LogicalChildren.ToList();
            if (e is Grid)
                fills = fills.OrderBy(Grid.GetRow).ThenBy(Grid.GetColumn).ToList();
            foreach (var fill in fills)
                Recorre(fill, v);
        }

        // Les files d'una llista, construïdes amb les plantilles de la mateixa llista, numerades des d'1.
        void Files(object llista, string nom, List<Visible> v)
        {
            int n = 0;
            // Els controls de dins les files i les capçaleres es poden tocar; es veuen a la línia de la fila.
            var dins = new List<Visible>();
            void fila(Cell c, int g, int i)
            {
                string text = TextCella(c, dins);
                v.Add(new Visible
                {
                    objecte = c, nom = nom, llista = llista, grup = g, fila = i, text = text,
                    linia = "  " + ++n + ". " + text + (c.ContextActions.Count > 0 ? "  {" + string.Join(" / ", c.ContextActions.Select(a => a.Text)) + "}" : ""),
                });
                v.AddRange(dins);
                dins.Clear();
            }
            void capcalera(string titol)
            {
                if (!string.IsNullOrEmpty(titol))
                    v.Add(new Visible { objecte = llista, linia = "  # " + titol });
                v.AddRange(dins);
                dins.Clear();
            }
            if (llista is ListView lv)
            {
                if (((IListViewController)lv).HeaderElement is Element cap)
                    Recorre(cap, v);
                var items = ((ITemplatedItemsView<Cell>)lv).TemplatedItems;
                if (lv.IsGroupingEnabled)
                    for (int g = 0; g < items.Count; g++)
                    {
                        var grup = items.GetGroup(g);
                        capcalera(grup.HeaderContent != null ? TextCella(grup.HeaderContent, dins) : null);
                        for (int i = 0; i < grup.Count; i++)
                            fila(grup[i], g, i);
                    }
                else
                    for (int i = 0; i < items.Count; i++)
                        fila(items[i], 0, i);
                if (((IListViewController)lv).FooterElement is Element peu)
                    Recorre(peu, v);
            }
            else if (llista is TableView tv)
            {
                var model = ((ITableViewController)tv).Model;
                for (int s = 0; s < model.GetSectionCount(); s++)
                {
                    capcalera(model.GetSectionTitle(s));
                    for (int i = 0; i < model.GetRowCount(s); i++)
                        fila(model.GetCell(s, i), s, i);
                }
            }
        }

        string TextCella(Cell c, List<Visible> controls)
        {
            switch (c)
            {
                case TextCell tc:
                    return string.Join(" | ", new[] { tc.Text, tc.Detail }.Where(s => !string.IsNullOrEmpty(s)));
                case SwitchCell sc:
                    return sc.Text + " [switch: " + (sc.On ? "on" : "off") + "]";
                case EntryCell ec:
                    return ec.Label + " [entry: " + ValorText(ec.Text, ec.Placeholder, false) + "]";
                case ViewCell vc when vc.View != null:
                    var dins = new List<Visible>();
                    Recorre(vc.View, dins);
                    controls.AddRange(dins.Select(x => new Visible { objecte = x.objecte, nom = x.nom, text = x.text }));
                    return string.Join(" | ", dins.Where(x => !string.IsNullOrEmpty(x.linia)).Select(x => x.linia.Trim()));
            }
            return "";
        }

        public static string TextLabel(Label l)
            => (l.FormattedText != null ? string.Concat(l.FormattedText.Spans.Select(s => s.Text)) : l.Text)?.Replace("\n", " / ");

        static string ValorText(string text, string placeholder, bool contrasenya)
            => string.IsNullOrEmpty(text) ? "(" + placeholder + ")" : "\"" + (contrasenya ? new string('•', text.Length) : text) + "\"";

        static string Fitxer(ImageSource s) => (s as FileImageSource)?.File ?? (s as UriImageSource)?.Uri?.ToString() ?? "";

        /// <summary>
        /// La pantalla com a text: avisos, errors de l'app, la pàgina, el popup i el diàleg obert.
        /// </summary>
        public string Text(FilPrincipal fil)
        {
            var linies = new List<string>();
            while (avisos.TryDequeue(out var avis))
                linies.Add(avis);
            while (fil.errors.TryDequeue(out var error))
            {
                Console.Error.WriteLine(error);
                linies.Add("!! " + error.GetType().Name + ": " + error.Message);
            }
            if (segonPla)
                linies.Add("(the app is in the background)");
            else
            {
                linies.AddRange(Elements().Where(x => x.linia != null).Select(x => x.linia));
                foreach (var d in dialegs)
                {
                    linies.Add("*** " + d.titol);
                    if (!string.IsNullOrEmpty(d.missatge))
                        linies.Add("    " + d.missatge.Replace("\n", "\n    "));
                    linies.Add("    " + (d.placeholder != null ? "[prompt: (" + d.placeholder + ")] " : "") + string.Join(" ", d.botons.Select(b => "[" + b + "]")));
                }
            }
            return string.Join("\n", linies);
        }
    }
}
