/*
 * Registers Shiny's beacon ranging at startup and passes each ranged beacon's UUID, as text, to
 * App.afegeixRegioBeacon.
 */
using Shiny;
using Shiny.Beacons;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace zaldator.Utils {
	public class BeaconShiny : ShinyStartup {
		public override void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services, IPlatform platform) {
			services.UseBeaconRanging();
		}

		public static void accioBeaconRanged(Beacon beacon) {
			App.afegeixRegioBeacon(beacon.Uuid.ToString());
		}
	}
}
