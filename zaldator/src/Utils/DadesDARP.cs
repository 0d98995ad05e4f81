using System;
using System.Collections.Generic;
using SQLite;
using System.Threading.Tasks;
using System.Net.Http;

namespace zaldator.Utils {
	/// <summary>
	/// The [Ignore] objects are not stored by SQLite; only the id columns and esCarrega persist.
	/// </summary>
	public class DadesDARP : ObjecteRAM{

		[PrimaryKey, AutoIncrement]
		public long id { get; set; }
		public string idCarrega { get; set; }
		public string idDescarrega { get; set; }
		public long? idTransportista { get; set; }
		public long? idVehicle { get; set; }
		public long? idLectura{ get; set; }

		public bool esCarrega { get; set; }
		[Ignore]
		public Carrega carrega { get; set; }
		[Ignore]
		public Descarrega descarrega { get; set; }
		[Ignore]
		public Transportista transportista { get; set; } 
		[Ignore]
		public Vehicle vehicle { get; set; }
		[Ignore]
		public Lectura lectura{ get; set; }

		public DadesDARP() {

		}

		/// <summary>
		/// Constructor per a carrega
		/// </summary>
		/// <param name="c"></param>
		/// <param name="tx"></param>
		/// <param name="v"></param>
		/// <param name="l"></param>
		public DadesDARP(Carrega c, Transportista tx, Vehicle v, Lectura l) {
			// c, tx, v and l are dereferenced, so none may be null.
			carrega = c;
			idCarrega = c.id;
			transportista = tx;
			idTransportista = tx.id;
			vehicle = v;
			idVehicle = v.id;
			lectura = l;
			idLectura = l.id;
			descarrega = null;
			idDescarrega = null;
			esCarrega = true;
		}

		/// <summary>
		/// Constructor per a Descarrega
		/// </summary>
		/// <param name="c"></param>
		/// <param name="tx"></param>
		/// <param name="v"></param>
		/// <param name="d"></param>
		/// <param name="l"></param>
		public DadesDARP(Carrega c, Transportista tx, Vehicle v, Descarrega d, Lectura l = null) {
			// The lectura may be null here; c, tx, v and d may not.
			carrega = c;
			idCarrega = c.id;
			transportista = tx;
			idTransportista = tx.id;
			vehicle = v;
			idVehicle = v.id;
			lectura = l;
			idLectura = l?.id;
			descarrega = d;
			idDescarrega = d.id;
			esCarrega = false;
		}

		public async Task<string> publica() {
			string tipus = esCarrega ? "Càrrega" : "Descàrrega";
			string response = "";
			string motiuError = "";
			string stackTrace = "";
			try {
				// App.transportistaLoguejat must be set before calling, including for the logging
				// in the catch.
				new cLogger("Inici Crear Sincronització " + tipus + " DARP", DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);

				if (esCarrega) {
					response = await App.CarregaManager.SaveCarregaDARP(this);
				} else {
					response = await App.DescarregaManager.SaveDescarregaDARP(this);
				}

				// Per the note below, "-1" is the rest service's default when there is no
				// internet. The record is then neither changed nor saved, and the method still
				// returns "OK". An error reply carries the exception and stack trace split by "-_-".
				if (response != "-1" && !response.Contains("-_-")) {
					if (esCarrega) {
						// A non-numeric response makes long.Parse throw; the catch logs it and
						// returns "ERROR".
						carrega.idOrigenDARP = long.Parse(response);
						// A negative id is still saved, but the record stays unsynced.
						if (carrega.idOrigenDARP > -1 && carrega.idOrigenDARP.HasValue) {
							carrega.sincronitzadaDARP = true;
						}
						await App.BBDD.SaveCarregaAsync(carrega);
					} else {
						descarrega.idDestiDARP = long.Parse(response);
						if (descarrega.idDestiDARP > -1 && descarrega.idDestiDARP.HasValue) {
							descarrega.sincronitzadaDARP = true;
						}
						await App.BBDD.SaveDescarregaAsync(descarrega);
					}
					new cLogger("Fi Sincronització " + tipus + " DARP", "La Sincronització de " + tipus + " DARP s'ha fet", this, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
					response = "OK";
				} else if (response.Contains("-_-")) {
					List<string> tempList = new List<string>(response.Split(new[] { "-_-" }, StringSplitOptions.None));
					motiuError = tempList[0];
					stackTrace = tempList[1];
					new cLogger("Error a Fi Crear Sincronització " + tipus + " DARP", "La sincronització " + tipus + " DARP, al tornar Internet s'ha de sincronitzar", this, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id, motiuError, stackTrace);
					return "ERROR";
				}
				//Atenció perquè si no hi ha internet el restServei retorna el número per defecte que és el -1, és una manera de funcionar sense internentet

			} catch (Exception e) {
				new cLogger("Error a Fi Crear Sincronització " + tipus + " DARP", "La sincronització " + tipus + " DARP, al tornar Internet s'ha de sincronitzar", this, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id, e.Message, e.StackTrace);
				return "ERROR";
			}
			// Callers get "OK" both after a real sync and after the offline "-1" case.
			return response == "-1"?"OK": response;
		}

		public void obteBBDD(string id) {
			// id must parse as a long, otherwise long.Parse throws.
			DadesDARP registreRecuperat = App.BBDD.GetDadesDARP(long.Parse(id));
			this.id = registreRecuperat.id;
			this.carrega = registreRecuperat.carrega;
			this.descarrega = registreRecuperat.descarrega;
			this.transportista = registreRecuperat.transportista;
			this.vehicle = registreRecuperat.vehicle;
			this.lectura = registreRecuperat.lectura;
			this.esCarrega = registreRecuperat.esCarrega;

		}

	}
}
