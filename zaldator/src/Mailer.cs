/*
 * Builds HTML mail messages with MimeKit and passes each one, with its body part, to the
 * platform's IMailer from the Xamarin.Forms DependencyService for sending. Labels come from
 * App.traduirPerClau, and the logged-in haulier in App.transportistaLoguejat supplies the sender
 * details or the recipient. The deleted-transport mail reuses the report path with a one-item
 * list. The report also writes a rebuilt duration back onto each Transport it lists. Only the
 * incident mail passes true as the last SendMail argument.
 */
using MimeKit;
using System.Collections.Generic;
using Xamarin.Forms;

namespace zaldator
{
    class Mailer
    {
        public Mailer()
        {
        }

        /// <summary>
        /// Builds the HTML incident mail; it needs a logged-in driver for the subject and body.
        /// </summary>
        public static void enviarMailIncidenciaBBDD(string explicacio)
        {
            MimeMessage missatge = new MimeMessage();
            missatge.From.Add(new MailboxAddress("Servei Tècnic Zaldator", "info@support-service.example"));
            missatge.To.Add(new MailboxAddress("Marc Serra", "marc.serra@developer-team.example"));
            missatge.Cc.Add(new MailboxAddress("Pau Roca", "pau.roca@developer-team.example"));
            // The timestamp uses the current culture's default date format, and the body reads the
            // clock again, so the two times can differ slightly.
            missatge.Subject = "Problema Zaldator - " + System.DateTime.Now.ToLocalTime().ToString() + " - " + App.transportistaLoguejat.id;

            TextPart text = new TextPart(MimeKit.Text.TextFormat.Html)
            {
                Text =  "<h2> Incidència del Transportista: " + App.transportistaLoguejat.id +
                        " al día: " + System.DateTime.Now.ToLocalTime().ToString() +
                        " Sistema Operatiu utilitzat: " + Device.RuntimePlatform +
                        " Versió zaldator: v" + App.versioActual +
                        "</h2><b>Explicació del Usuari: </b> <p>" + explicacio + "</p>"
    };

    // This is the one call that passes true to SendMail; the report and reading mails pass false.
    DependencyService.Get<IMailer>().SendMail(missatge, text, true);
        }
        /// <summary>
        /// One HTML table row per transport. Several loads or unloads in a cell are joined with
        /// commas.
        /// </summary>
        internal static void enviarMailInformeTransports(List<Transport> transports, Transportista transportistaLoguejat, string assumpte)
        {
            MimeMessage missatge = new MimeMessage();
            missatge.From.Add(new MailboxAddress(App.traduirPerClau("Informació_Zaldator"), "info@support-service.example"));
           
            // The recipient comes from the transportista argument rather than the logged-in
            // haulier, so a report can go to a haulier passed in by the caller.
            missatge.To.Add(new MailboxAddress(transportistaLoguejat.nom, transportistaLoguejat.email));
            
            missatge.Subject = App.traduirPerClau("Informe_de_Transports_Fets_pe") + assumpte + ")";

            // Text starts with the heading and the header row, the loop appends one row per
            // transport, and the table is closed after the loop.
            TextPart text = new TextPart(MimeKit.Text.TextFormat.Html)
            {
                Text =  "<h2>" + App.traduirPerClau("Taula_de_Transports_realitzats") + "</h2>" +
                        "<table border='2'>" +
                        "<tr>" +
                        "<th>" + App.traduirPerClau("Transport") + "</th>" +
                        "<th>" + App.traduirPerClau("Data_Hora_Càrrega") + "</th>" +
                        "<th>" + App.traduirPerClau("Lloc_Càrrega") + "</th>" +
                        "<th>" + App.traduirPerClau("Data_Hora_Descàrrega") + "</th>" +
                        "<th>" + App.traduirPerClau("Lloc_Descàrrega") + "</th>" +
                        "<th>" + App.traduirPerClau("ID_SIGPAC") + "</th>" +
                        "<th>" + App.traduirPerClau("Quantitat") + "</th>" +
                        "<th>" + App.traduirPerClau("Duració") + "</th>"
            };

            foreach (Transport transport in transports)
            {
                    // The id cell is written first, and the other cells are added once all six
                    // lists for this transport are filled.
                    text.Text += "<tr>" +
                                    "<td style='text-align:center;'>" + transport.id.ToString() + "</td>";
                    // Loads fill the first two lists and unloads fill the other four. Undated
                    // entries are skipped only in the date lists, so two loads with one undated
                    // give one date but two places, and the cells no longer line up item by item.
                    List<string> datesCarrega = new List<string>();
                    List<string> llocsCarrega = new List<string>();
                    List<string> datesDescarrega = new List<string>();
                    List<string> llocsDescarrega = new List<string>();
                    List<string> recintesSIGPAC = new List<string>();
                    List<string> quantitats = new List<string>();
                    foreach (Carrega car in transport.carregues)
                    {
                        if (car.dataHora.HasValue)
                        {
                            datesCarrega.Add(car.dataHora.Value.ToString("dd/MM/yyyy HH:mm"));
                        }
                        // Each load must have a place object, because its name is read without a
                        // null check.
                        llocsCarrega.Add(car.llocCarrega.nom);
                    }
                    foreach (Descarrega des in transport.descarregues)
                    {
                        if (des.data.HasValue)
                        {
                            datesDescarrega.Add(des.data.Value.ToString("dd/MM/yyyy HH:mm"));
                        }
                        // An unload with no place record falls back to its free-text name.
                        llocsDescarrega.Add(des.llocDescarrega != null ? des.llocDescarrega.nom : des.nomLloc);
                        // A free-text unload with no place record shows its name in the place-id
                        // column too.
                        recintesSIGPAC.Add(des.llocDescarrega != null ? des.llocDescarrega.idRecinte : des.nomLloc);
                        // Cubic metres are used when positive, otherwise tonnes.
                        quantitats.Add(des.aplicacioM3.HasValue && des.aplicacioM3 > 0? des.aplicacioM3.ToString(): des.aplicacioTones.ToString());
                    }
                    if (transport.dataHoraInici.HasValue)
                    {
                        // When the end time is missing, the stored duracio is left as it is and
                        // printed unchanged.
                        if (transport.dataHoraFi.HasValue)
                        {
                        // Duration is only rebuilt when both start and end exist; otherwise the
                        // stored value is printed. Example: 1h 5m gives "1h 5m", and 40 s gives "<
                        // 1m".
                        transport.duracio = "";
                        System.TimeSpan durcalc = transport.dataHoraFi.Value - transport.dataHoraInici.Value;
                        // TotalHours is used rather than Hours, so days are counted as hours. For
                        // example, 26h 3m gives "26h 3m".
                        if (durcalc.TotalHours >=1)
                            transport.duracio += (int)durcalc.TotalHours + "h";
                        // Minutes is the minute part, from 0 to 59. Under one hour, the text
                        // begins with a space, so 40 minutes gives " 40m".
                        if(durcalc.Minutes >= 1)
                            transport.duracio += durcalc.Minutes >= 10 ? " " + durcalc.ToString("mm'm'") : " " + durcalc.ToString("m'm'");
                        // This fills the text only when the hour and minute steps added nothing,
                        // which means less than one minute.
                        if(transport.duracio == "" && durcalc.Seconds <= 59.99999)
                                transport.duracio = "< 1m";
                        }
                    }


                    // Each cell joins its list with commas, and an empty list gives an empty cell.
                    text.Text += "<td style='text-align:center;'>" + string.Join(",",datesCarrega) + "</td>" +
                                    "<td style='text-align:center;'>" + string.Join(",",llocsCarrega) + "</td>" +
                                    "<td style='text-align:center;'>" + string.Join(",",datesDescarrega) + "</td>" +
                                    "<td style='text-align:center;'>" + string.Join(",",llocsDescarrega) + "</td>" +
                                    "<td style='text-align:center;'>" + string.Join(",",recintesSIGPAC) + "</td>" +
                                    "<td style='text-align:center;'>" + string.Join(",",quantitats) + "</td>" +
                                    "<td style='text-align:center;'>" + transport.duracio + "</td>" +
                                    "</tr>";
               
            }
            // An empty transport list still produces a mail whose table has only the header row.
            text.Text = text.Text + "</table>";
            
            DependencyService.Get<IMailer>().SendMail(missatge, text, false);
        }

            /// <summary>
        /// A transport that was deleted to be continued goes to the haulier as a one-row report.
        /// </summary>
        internal static void enviarMailTransportEliminat(Transport transportEliminat, Transportista transportista, string assumpte)
        {
            // The subject and recipient pass straight through. Like every report, this also fills
            // in duracio on the deleted transport when both its start and end times exist.
            enviarMailInformeTransports(new List<Transport> { transportEliminat }, transportista, assumpte);
        }

        /// <summary>
        /// Mails the values of a new reading to the logged-in haulier.
        /// </summary>
        internal static void enviarCorreuLecturaNova(Lectura lectura, string tipusPuri)
        {
            MimeMessage missatge = new MimeMessage();
            missatge.From.Add(new MailboxAddress(App.traduirPerClau("Informació_Zaldator"), "info@support-service.example"));
            // It needs a logged-in haulier, whose name and email become the recipient.
            missatge.To.Add(new MailboxAddress(App.transportistaLoguejat.nom, App.transportistaLoguejat.email));
            missatge.Subject = "Lectura nova - " + lectura.dataHora + " - " + tipusPuri;

            // Each value is concatenated into the HTML with its default string form, so a null
            // value shows as nothing after its label.
            TextPart text = new TextPart(MimeKit.Text.TextFormat.Html)
            {
                Text = "<h2>Lectura nova (" + tipusPuri + ")</h2>" +
                        "<p>CE: " + lectura.lectura1 + "</p>" +
                        "<p>N total: " + lectura.valorNitrogenTotal + "</p>" +
                        "<p>N amoniacal: " + lectura.valorNitrogenAmoniacal + "</p>" +
                        "<p>P2O5: " + lectura.valorFosfor + "</p>" +
                        "<p>K2O: " + lectura.valorPotassi + "</p>" +
                        "<p>Valor fertilitzant: " + lectura.valorEconomicFertilitzant + "</p>"
            };

            // The reading mail uses the same sender as the transport report and passes false as
            // the last SendMail argument, like the report.
            DependencyService.Get<IMailer>().SendMail(missatge, text, false);
        }

    }
}
