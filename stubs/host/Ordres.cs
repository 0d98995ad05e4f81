// Stand-in for the user's hands on the phone and for the world around it: the typed commands (touches, typing, back, dialog answers, GPS, network, beacons, permissions, PLC).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Plugin.Connectivity;
using Plugin.Geolocator;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Shiny.Beacons;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;

namespace HostAndroid
{
    public class Ordres
    {
        readonly Pantalla pantalla;

        public Ordres(Pantalla pantalla) => this.pantalla = pantalla;

        // Paraules d'una ordre; una paraula entre cometes pot tenir espais.
        public static List<string> Parteix(string ordre)
        {
            var parts = new List<string>();
            string resta = ordre.Trim();
            while (resta.Length > 0)
            {
                int fi = resta[0] == '"' ? resta.IndexOf('"', 1) : resta.IndexOf(' ');
                if (fi < 0)
                    fi = resta.Length;
                parts.Add(resta[0] == '"' ? resta.Substring(1, Math.Max(fi - 1, 0)) : resta.Substring(0, fi));
                resta = resta.Substring(Math.Min(fi + 1, resta.Length)).TrimStart();
            }
            return parts;
        }

        /// <summary>
        /// Executa una ordre al fil principal (menys "wait", que fa el Host). Retorna un missatge si no s'ha pogut fer.
        /// </summary>
        public string Executa(string ordre)
        {
            var p = Parteix(ordre);
            if (p.Count == 0 || p[0].StartsWith("#"))
                return null;
            string verb = p[0].ToLowerInvariant();
            string resta(int i) => string.Join(" ", p.Skip(i));
            bool encès(string s) => s == "on" || s == "open" || s == "granted";
            var inv = CultureInfo.InvariantCulture;

            // Ordres del dispositiu i de l'entorn: valen sempre.
            switch (verb)
            {
                case "show":
                    return null;
                case "gps":
                    CrossGeolocator.EstableixPosicio(double.Parse(p[1], inv), double.Parse(p[2], inv));
                    return null;
                case "network":
                    CrossConnectivity.Estableix(encès(p[1]));
                    return null;
                case "beacon":
                    BeaconRangingManager.Detecta(new Beacon(Guid.Parse(p[1]), p.Count > 2 ? ushort.Parse(p[2]) : (ushort)0, p.Count > 3 ? ushort.Parse(p[3]) : (ushort)0));
                    return null;
                case "permission":
                    var tipus = typeof(Permissions).GetNestedTypes().FirstOrDefault(t => Pantalla.Igual(t.Name, p[1]));
                    if (tipus == null)
                        return "?? unknown permission " + p[1];
                    var estat = (PermissionStatus)Enum.Parse(typeof(PermissionStatus), p[2], true);
                    typeof(Permissions).GetMethod(nameof(Permissions.Estableix)).MakeGenericMethod(tipus).Invoke(null, new object[] { estat });
                    return null;
                case "bluetooth":
                    Host.Funcions.permisBluetooth = encès(p[1]);
                    return null;
                case "plc":
                    return OrdrePLC(p);
                case "sleep":
                    pantalla.segonPla = true;
                    Application.Current.SendSleep();
                    return null;
                case "resume":
                    pantalla.segonPla = false;
                    Application.Current.SendResume();
                    return null;
                case "answer":
                    if (pantalla.dialegs.Count == 0)
                        return "?? no dialog is open";
                    var dialeg = pantalla.dialegs.Last();
                    if (!dialeg.respon(resta(1)))
                        return "?? the dialog has no button " + resta(1);
                    pantalla.dialegs.Remove(dialeg);
                    return null;
                case "back":
                    return Enrere();
            }

            // Ordres de la pantalla: no es poden fer amb l'app en segon pla o un diàleg obert.
            if (pantalla.segonPla)
                return "?? the app is in the background (resume)";
            if (pantalla.dialegs.Count > 0)
                return "?? a dialog is open (answer or back)";
            switch (verb)
            {
                case "tap":
                    return Toca(Busca(resta(1), Tocable) ?? Busca(resta(1), v => true), resta(1));
                case "type":
                    var camp = Busca(p[1], v => v.objecte is InputView)?.objecte as InputView;
                    if (camp == null)
                        return "?? no entry or editor " + p[1];
                    if (!camp.IsEnabled || camp.IsReadOnly)
                        return "?? " + p[1] + " is disabled";
                    // Com l'usuari: esborra el que hi ha i escriu lletra a lletra; després, la tecla d'acabar.
                    if (!string.IsNullOrEmpty(camp.Text))
                        camp.Text = "";
                    foreach (char c in resta(2))
                        if ((camp.Text ?? "").Length < camp.MaxLength)
                            camp.Text = (camp.Text ?? "") + c;
                    (camp as IEntryController)?.SendCompleted();
                    return null;
                case "pick":
                    var picker = Busca(p[1], v => v.objecte is Picker)?.objecte as Picker;
                    if (picker == null)
                        return "?? no picker " + p[1];
                    int index = picker.Items.IndexOf(picker.Items.FirstOrDefault(it => Pantalla.Igual(it, resta(2))));
                    if (index < 0 && int.TryParse(resta(2), out int n))
                        index = n - 1;
                    if (index < 0 || index >= picker.Items.Count)
                        return "?? the picker has no item " + resta(2);
                    picker.SelectedIndex = index;
                    return null;
                case "date":
                    var data = Busca(p[1], v => v.objecte is DatePicker)?.objecte as DatePicker;
                    if (data == null)
                        return "?? no date picker " + p[1];
                    data.Date = DateTime.ParseExact(p[2], "yyyy-MM-dd", inv);
                    return null;
                case "switch":
                    var interruptor = Busca(p[1], v => v.objecte is Switch)?.objecte as Switch;
                    if (interruptor == null)
                        return "?? no switch " + p[1];
                    // Xamarin.Forms on Android ignores a touch on a disabled Switch, but this
                    // command sets IsToggled without checking IsEnabled. The same holds for
                    // "check", "pick" and "date".
                    interruptor.IsToggled = encès(p[2]);
                    return null;
                case "check":
                    var casella = Busca(p[1], v => v.objecte is CheckBox)?.objecte as CheckBox;
                    if (casella == null)
                        return "?? no checkbox " + p[1];
                    casella.IsChecked = encès(p[2]);
                    return null;
                case "row":
                    return Fila(p.Count > 2 ? p[1] : null, p.Last(), out var fila) ?? TocaFila(fila);
                case "action":
                    bool ambLlista = !int.TryParse(p[1], out _);
                    string error = Fila(ambLlista ? p[1] : null, ambLlista ? p[2] : p[1], out var filaAccio);
                    if (error != null)
                        return error;
                    string text = resta(ambLlista ? 3 : 2);
                    var accio = ((Cell)filaAccio.objecte).ContextActions.FirstOrDefault(a => Pantalla.Igual(a.Text, text));
                    if (accio == null)
                        return "?? the row has no action " + text;
                    ((IMenuItemController)accio).Activate();
                    return null;
                case "refresh":
                case "scroll":
                    var llista = (p.Count > 1 ? Busca(p[1], v => v.objecte is ListView) : Elements().FirstOrDefault(v => v.objecte is ListView))?.objecte as ListView;
                    if (llista == null)
                        return "?? no list";
                    // Com el renderer quan l'usuari arriba al final de la llista: la darrera fila apareix.
                    if (verb == "scroll")
                    {
                        var darrera = Elements().LastOrDefault(v => v.llista == llista);
                        if (darrera != null)
                            llista.SendCellAppearing((Cell)darrera.objecte);
                        return null;
                    }
                    if (!llista.RefreshAllowed || !llista.IsEnabled)
                        return "?? the list cannot be pulled to refresh";
                    ((IListViewController)llista).SendRefreshing();
                    return null;
                case "polygon":
                    var poligons = Elements().Where(v => v.objecte is Polygon).ToList();
                    if (!int.TryParse(p[1], out int np) || np < 1 || np > poligons.Count)
                        return "?? no polygon " + p[1];
                    var poligon = (Polygon)poligons[np - 1].objecte;
                    if (!poligon.IsClickable)
                        return "?? the polygon is not clickable";
                    poligon.SendTap();
                    return null;
            }
            return "?? unknown command " + p[0];
        }

        // Allò que es veu: si hi ha un popup, només el popup (tapa la resta).
        List<Visible> Elements()
        {
            var tot = pantalla.Elements();
            int popup = tot.FindIndex(v => v.objecte is PopupPage);
            return popup < 0 ? tot : tot.Skip(popup + 1).ToList();
        }

        // Per x:Name, i si no, pel text que es veu; #N és l'N-è d'aquests controls a la pantalla.
        Visible Busca(string nom, Func<Visible, bool> filtre)
        {
            var candidats = Elements().Where(v => v.llista == null && filtre(v)).ToList();
            if (nom.StartsWith("#") && int.TryParse(nom.Substring(1), out int n))
                return n >= 1 && n <= candidats.Count ? candidats[n - 1] : null;
            return candidats.FirstOrDefault(v => v.nom == nom)
                ?? candidats.FirstOrDefault(v => v.text == nom)
                ?? candidats.FirstOrDefault(v => Pantalla.Igual(v.nom, nom) || Pantalla.Igual(v.text, nom));
        }

        static bool Tocable(Visible v)
        {
            if (v.objecte is IButtonController || v.objecte is ToolbarItem || v.objecte is Polygon || v.objecte is NavigationPage)
                return true;
            for (var e = v.objecte as Element; e != null; e = e.Parent)
                if ((e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().Any() == true)
                    return true;
            return false;
        }

        string Toca(Visible v, string nom)
        {
            switch (v?.objecte)
            {
                case null:
                    return "?? nothing called " + nom + " on the screen";
                case VisualElement ve when !ve.IsEnabled:
                    return "?? " + nom + " is disabled";
                case IButtonController boto:
                    boto.SendPressed();
                    boto.SendReleased();
                    boto.SendClicked();
                    return null;
                case ToolbarItem eina:
                    if (!eina.IsEnabled)
                        return "?? " + nom + " is disabled";
                    ((IMenuItemController)eina).Activate();
                    return null;
                case Polygon poligon:
                    poligon.SendTap();
                    return null;
                // La fletxa enrere de la barra de navegació treu la pàgina sense preguntar-li.
                case NavigationPage navegacio:
                    navegacio.PopAsync();
                    return null;
            }
            // Un toc sobre una etiqueta o imatge arriba al primer TapGestureRecognizer d'ella o dels seus pares.
            for (var e = v.objecte as Element; e != null; e = e.Parent)
            {
                var gest = (e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                if (gest != null)
                {
                    // This stub fires only the first TapGestureRecognizer it finds, whatever its
                    // NumberOfTapsRequired. Xamarin.Forms on Android sends a single tap to every
                    // recognizer on the touched view that needs one tap.
                    gest.SendTapped((View)e);
                    return null;
                }
            }
            return "?? tapping " + nom + " does nothing";
        }

        string Fila(string nomLlista, string numero, out Visible fila)
        {
            fila = null;
            var elements = Elements();
            var llista = nomLlista == null
                ? elements.FirstOrDefault(v => v.llista != null)?.llista
                : elements.FirstOrDefault(v => v.llista != null && Pantalla.Igual(v.nom, nomLlista))?.llista;
            var files = elements.Where(v => v.llista != null && v.llista == llista).ToList();
            if (!int.TryParse(numero, out int n) || n < 1 || n > files.Count)
                return "?? no row " + numero;
            fila = files[n - 1];
            return ((VisualElement)fila.llista).IsEnabled && ((Cell)fila.objecte).IsEnabled ? null : "?? the row is disabled";
        }

        // Com el renderer de la llista: selecciona la fila i avisa del toc.
        static string TocaFila(Visible fila)
        {
            if (fila.llista is ListView lv)
                lv.NotifyRowTapped(fila.grup, fila.fila, (Cell)fila.objecte);
            else
                ((ITableViewController)fila.llista).Model.RowSelected(fila.grup, fila.fila);
            return null;
        }

        // El botó enrere del telèfon: tanca el diàleg, el popup, la modal o la pàgina; a l'arrel, l'app passa a segon pla.
        string Enrere()
        {
            if (pantalla.segonPla)
                return null;
            if (pantalla.dialegs.Count > 0)
            {
                pantalla.dialegs.Last().cancela();
                pantalla.dialegs.RemoveAt(pantalla.dialegs.Count - 1);
                return null;
            }
            var popup = PopupNavigation.PopupStack.LastOrDefault();
            if (popup != null)
            {
                if (!popup.SendBackButtonPressed())
                    PopupNavigation.PopAsync();
                return null;
            }
            var main = Application.Current.MainPage;
            var arrel = main.Navigation.ModalStack.LastOrDefault() ?? main;
            if (arrel.SendBackButtonPressed())
                return null;
            if (arrel != main)
                main.Navigation.PopModalAsync();
            else
            {
                pantalla.segonPla = true;
                Application.Current.SendSleep();
            }
            return null;
        }

        string OrdrePLC(List<string> p)
        {
            var plc = Host.PLC;
            string que = p.Count > 1 ? p[1].ToLowerInvariant() : "";
            var inv = CultureInfo.InvariantCulture;
            if (que == "connect" && p.Count > 2)
                plc.Encen(p.Skip(2));
            else if (que == "disconnect")
                plc.Apaga();
            else if (PLC.bitsSensors.ContainsKey(que) && p.Count > 2)
                plc.PosaSensor(que, p[2] == "open");
            // Els litres van a la trama en dècimes (un byte).
            else if (que == "litres" && p.Count > 2)
                plc.Canvia(() => plc.litres = Math.Min(255, (int)Math.Round(decimal.Parse(p[2], inv) * 10)));
            else if (que == "conductivity" && p.Count > 2)
                plc.Canvia(() => plc.conductimetre = Math.Min(255, int.Parse(p[2])));
            else
                return "?? plc connect ID [ID…] | plc disconnect | plc posterior|carrega|descarrega|lateral open|closed | plc litres N | plc conductivity N";
            return null;
        }
    }
}
