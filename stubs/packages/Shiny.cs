// Stand-in for the Shiny 2 packages (Shiny.Core, Shiny.Beacons): service host and beacon ranging, beacons pushed by the host.
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Shiny.Beacons;

namespace Shiny
{
    public interface IPlatform
    {
    }

    public abstract class ShinyStartup
    {
        public abstract void ConfigureServices(IServiceCollection services, IPlatform platform);
    }

    public static class ShinyHost
    {
        static readonly IServiceCollection serveis = new ServiceCollection();
        static IServiceProvider proveidor;

        // Afegeix els serveis de l'startup als ja registrats i refà el proveïdor.
        public static void Init(ShinyStartup startup, IPlatform platform = null)
        {
            startup.ConfigureServices(serveis, platform);
            proveidor = serveis.BuildServiceProvider();
        }

        // El host registra un servei del dispositiu (com faria el cap Android).
        public static void Registra<T>(T instancia) where T : class
        {
            serveis.AddSingleton(instancia);
            proveidor = serveis.BuildServiceProvider();
        }

        public static T Resolve<T>() where T : class => proveidor?.GetService<T>();
    }

    public static class ServiceCollectionExtensions
    {
        public static bool UseBeaconRanging(this IServiceCollection services)
        {
            services.AddSingleton<IBeaconRangingManager>(BeaconRangingManager.Instancia);
            return true;
        }
    }
}

namespace Shiny.Beacons
{
    public class Beacon
    {
        public Beacon(Guid uuid, ushort major, ushort minor)
        {
            Uuid = uuid;
            Major = major;
            Minor = minor;
        }

        public Guid Uuid { get; }
        public ushort Major { get; }
        public ushort Minor { get; }
    }

    public class BeaconRegion
    {
        public BeaconRegion(string identifier, Guid uuid)
        {
            Identifier = identifier;
            Uuid = uuid;
        }

        public string Identifier { get; }
        public Guid Uuid { get; }
    }

    public interface IBeaconRangingManager
    {
        IObservable<Beacon> WhenBeaconRanged(BeaconRegion region);
    }

    public class BeaconRangingManager : IBeaconRangingManager
    {
        public static BeaconRangingManager Instancia { get; } = new BeaconRangingManager();

        readonly List<Subscripcio> subscripcions = new List<Subscripcio>();

        /// <summary>
        /// Matches beacons by UUID alone and emits only when the host calls Detecta, whereas Shiny
        /// ranges with the device's Bluetooth and keeps reporting a beacon while it stays in range.
        /// </summary>
        public IObservable<Beacon> WhenBeaconRanged(BeaconRegion region) => new Observable(this, region);

        // Un beacon entra en l'abast del dispositiu: arriba a cada subscriptor de la seva regió.
        public static void Detecta(Beacon beacon)
        {
            Subscripcio[] actuals;
            lock (Instancia.subscripcions)
                actuals = Instancia.subscripcions.ToArray();
            foreach (var s in actuals)
                if (s.Regio.Uuid == beacon.Uuid)
                    s.Observador.OnNext(beacon);
        }

        class Observable : IObservable<Beacon>
        {
            readonly BeaconRangingManager gestor;
            readonly BeaconRegion regio;

            public Observable(BeaconRangingManager gestor, BeaconRegion regio)
            {
                this.gestor = gestor;
                this.regio = regio;
            }

            public IDisposable Subscribe(IObserver<Beacon> observer)
            {
                var s = new Subscripcio { Regio = regio, Observador = observer, Gestor = gestor };
                lock (gestor.subscripcions)
                    gestor.subscripcions.Add(s);
                return s;
            }
        }

        class Subscripcio : IDisposable
        {
            public BeaconRegion Regio;
            public IObserver<Beacon> Observador;
            public BeaconRangingManager Gestor;

            public void Dispose()
            {
                lock (Gestor.subscripcions)
                    Gestor.subscripcions.Remove(this);
            }
        }
    }
}
