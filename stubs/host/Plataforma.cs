// Stand-in for the Android head's platform layer: Xamarin.Forms' platform services and the phone's main (UI) thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

[assembly: Dependency(typeof(HostAndroid.Propietats))]

namespace HostAndroid
{
    /// <summary>
    /// El fil principal: executa en ordre les accions que li envien, i és el context de sincronització
    /// on tornen els await del codi que hi corre (com el Looper d'Android).
    /// </summary>
    public class FilPrincipal : SynchronizationContext
    {
        readonly BlockingCollection<Action> cua = new BlockingCollection<Action>();
        readonly Thread fil;
        int pendents;

        // Excepcions no tractades al fil principal (a Android tancarien l'app): la pantalla les mostra.
        public readonly ConcurrentQueue<Exception> errors = new ConcurrentQueue<Exception>();

        // Pool threads that are busy before the app exists (a test runner's own) are not the app's work.
        static int poolAliena;

        public FilPrincipal()
        {
            for (int i = 0; i < 25; i++, Thread.Sleep(20))
            {
                ThreadPool.GetMaxThreads(out int maxim, out _);
                ThreadPool.GetAvailableThreads(out int lliures, out _);
                poolAliena = Math.Max(poolAliena, maxim - lliures);
            }
            fil = new Thread(Bucle) { IsBackground = true, Name = "main" };
            fil.Start();
        }

        public bool EsAquest => Thread.CurrentThread == fil;
        public bool Ocupat => Volatile.Read(ref pendents) > 0;

        public void Envia(Action accio)
        {
            Interlocked.Increment(ref pendents);
            cua.Add(accio);
        }

        public override void Post(SendOrPostCallback d, object state) => Envia(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => Executa(() => d(state));

        // Executa al fil principal i n'espera el resultat; si el fil no respon, l'app està penjada.
        public T Executa<T>(Func<T> funcio)
        {
            if (EsAquest)
                return funcio();
            var fet = new TaskCompletionSource<T>();
            Envia(() =>
            {
                try { fet.SetResult(funcio()); }
                catch (Exception e) { fet.SetException(e); }
            });
            if (!fet.Task.Wait(TimeSpan.FromSeconds(60)))
                throw new TimeoutException("El fil principal no respon (l'app està penjada).");
            return fet.Task.GetAwaiter().GetResult();
        }

        public void Executa(Action accio) => Executa(() => { accio(); return true; });

        /// <summary>
        /// Espera que el fil principal, la feina de fons i la xarxa estiguin en repòs uns 200 ms seguits (amb un límit).
        /// </summary>
        // The program's own "refresh in progress" state, which the host also waits for.
        public Func<bool> AppTreballa = () => false;

        public void EsperaRepos(int maxMs = 20000)
        {
            var rellotge = Stopwatch.StartNew();
            int quiets = 0;
            while (quiets < 10 && rellotge.ElapsedMilliseconds < maxMs)
            {
                Thread.Sleep(20);
                ThreadPool.GetMaxThreads(out int maxim, out _);
                ThreadPool.GetAvailableThreads(out int lliures, out _);
                bool actiu = Ocupat || Xarxa.EnCurs > 0 || ThreadPool.PendingWorkItemCount > 0 || maxim - lliures > poolAliena || AppTreballa();
                quiets = actiu ? 0 : quiets + 1;
            }
        }

        void Bucle()
        {
            SetSynchronizationContext(this);
            foreach (var accio in cua.GetConsumingEnumerable())
            {
                try { accio(); }
                catch (Exception e) { errors.Enqueue(e); }
                finally { Interlocked.Decrement(ref pendents); }
            }
        }
    }

    /// <summary>
    /// Compta les peticions HTTP en curs (a través del DiagnosticListener de HttpClient).
    /// </summary>
    class Xarxa : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
    {
        static int enCurs;
        public static int EnCurs => Volatile.Read(ref enCurs);

        public static void Escolta() => DiagnosticListener.AllListeners.Subscribe(new Xarxa());

        public void OnNext(DiagnosticListener escoltador)
        {
            if (escoltador.Name == "HttpHandlerDiagnosticListener")
                escoltador.Subscribe(this);
        }

        public void OnNext(KeyValuePair<string, object> e)
        {
            if (e.Key == "System.Net.Http.HttpRequestOut.Start")
                Interlocked.Increment(ref enCurs);
            else if (e.Key == "System.Net.Http.HttpRequestOut.Stop")
                Interlocked.Decrement(ref enCurs);
        }

        public void OnCompleted() { }
        public void OnError(Exception error) { }
    }

    /// <summary>
    /// Els serveis de plataforma de Xamarin.Forms, com els posaria Forms.Init a Android.
    /// </summary>
    public class Plataforma : IPlatformServices
    {
        // Mida de la pantalla en unitats independents (un telèfon de 360×640).
        public static readonly Size MidaPantalla = new Size(360, 640);

        readonly FilPrincipal fil;

        public Plataforma(FilPrincipal fil) => this.fil = fil;

        public bool IsInvokeRequired => !fil.EsAquest;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => fil.Envia(action);

        public Ticker CreateTicker() => new Rellotge(fil);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        public string GetMD5Hash(string input) => GetHash(input);

        // Les mides amb nom d'Android (sp).
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri);

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        public void OpenUriAction(Uri uri) => Pantalla.Avisa("(the phone opens " + uri + ")");

        // Com Device.StartTimer a Android: la crida torna al fil principal i es repeteix mentre retorni true.
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => fil.Envia(() =>
            {
                if (callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                    timer.Dispose();
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication() => Pantalla.Avisa("(the app quits)");

        // La mida que donaria el control natiu: una estimació a partir del text (8×20 per caràcter).
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            double ample = double.IsInfinity(widthConstraint) ? MidaPantalla.Width : widthConstraint;
            string text = (view as Label)?.Text ?? (view as Button)?.Text ?? "";
            switch (view)
            {
                case Label _:
                    int linies = Math.Max(1, (int)Math.Ceiling(text.Length * 8 / Math.Max(ample, 8)));
                    return new SizeRequest(new Size(Math.Min(text.Length * 8, ample), linies * 20));
                case Button _:
                    return new SizeRequest(new Size(Math.Min(text.Length * 8 + 32, ample), 48));
                case InputView _:
                case Picker _:
                case DatePicker _:
                case TimePicker _:
                case ProgressBar _:
                    return new SizeRequest(new Size(ample, view is ProgressBar ? 4 : 48));
                default:
                    return new SizeRequest(new Size(48, 48));
            }
        }
    }

    // El rellotge de les animacions: un tic cada 16 ms al fil principal.
    class Rellotge : Ticker
    {
        readonly FilPrincipal fil;
        Timer timer;

        public Rellotge(FilPrincipal fil) => this.fil = fil;

        protected override void EnableTimer() => timer = new Timer(_ => fil.Envia(() => SendSignals()), null, 16, 16);
        protected override void DisableTimer() => timer?.Dispose();
    }

    // La pantalla del telèfon per a Xamarin.Forms.
    class InfoDispositiu : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(Plataforma.MidaPantalla.Width * 3, Plataforma.MidaPantalla.Height * 3);
        public override Size ScaledScreenSize => Plataforma.MidaPantalla;
        public override double ScalingFactor => 3;
    }

    // Els recursos del sistema que demana Application.
    class RecursosSistema : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    // On Application.Properties es desa (a Android, un fitxer de l'app): aquí, en memòria.
    public class Propietats : IDeserializer
    {
        static IDictionary<string, object> desades = new Dictionary<string, object>();

        public Task<IDictionary<string, object>> DeserializePropertiesAsync() => Task.FromResult<IDictionary<string, object>>(new Dictionary<string, object>(desades));

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            desades = new Dictionary<string, object>(properties);
            return Task.CompletedTask;
        }
    }
}
