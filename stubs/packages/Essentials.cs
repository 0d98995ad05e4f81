// Stand-in for Xamarin.Essentials' Permissions (the package's netstandard build throws): statuses set by the host.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

    public static class Permissions
    {
        public abstract class BasePermission { }
        public class LocationWhenInUse : BasePermission { }
        public class LocationAlways : BasePermission { }

        static readonly ConcurrentDictionary<Type, PermissionStatus> estats = new ConcurrentDictionary<Type, PermissionStatus>();

        // L'usuari concedeix o denega el permís T al dispositiu (per defecte, concedit).
        public static void Estableix<TPermission>(PermissionStatus estat) where TPermission : BasePermission
            => estats[typeof(TPermission)] = estat;

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
            => Task.FromResult(estats.TryGetValue(typeof(TPermission), out var e) ? e : PermissionStatus.Granted);

        // La resposta de l'usuari és l'estat que el host hi hagi posat.
        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
            => CheckStatusAsync<TPermission>();
    }
}
