using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PriviLin.Core;
using PriviLin.Relay;
using Xunit;
using Xunit.Abstractions;

// Paths are per user: the tests share one HOME and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("PriviLin.Tests.StartTestsFirst", "PriviLin.Tests")]

namespace PriviLin.Tests
{
    /// <summary>
    /// A tray made in this process keeps its command pipe until the process ends, and would take
    /// the command of a launch: the launches of StartTests come before any such tray.
    /// </summary>
    public class StartTestsFirst : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName.EndsWith(".StartTests") ? 0 : 1);
    }

    /// <summary>Each test starts from empty Privilin folders, with a relay stand-in of its own.</summary>
    public abstract class Isolated : IDisposable
    {
        public const string Code = "ABCD-EFGH-JKMN";
        protected readonly RelayServer Relay;

        protected Isolated()
        {
            // tests/run gives the run a HOME of its own; never wipe a real user's folders.
            Assert.Contains("privilin-tests", Environment.GetEnvironmentVariable("HOME"));
            foreach (var dir in new[] { Paths.DataDir, Paths.LocalDir, Paths.DefaultReceptionFolder })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Paths.EnsureDirs();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Relay = new RelayServer(port, Code, "Clinique des Tilleuls");
            Environment.SetEnvironmentVariable(RelayClient.RelayVariable, Relay.Url);
        }

        public void Dispose() => Relay.Dispose();

        protected static Task<Connection> Activate(string device) => RelayClient.Activate("DEV", Code, device);

        protected static Vet Vet(string ordinal, string last = "Roy") =>
            new Vet { FirstName = "Ana", LastName = last, Ordinal = ordinal, Email = "v" + ordinal + "@clinique.fr" };

        protected static AppSettings Settings(params Vet[] vets) =>
            new AppSettings { ClinicName = "Clinique des Tilleuls", Vets = vets.ToList(), ReceptionFolder = Paths.DefaultReceptionFolder };

        protected static string Pdf(string name, string content = "%PDF-1.4\n%test\n")
        {
            string dir = Path.Combine(Paths.LocalDir, "essais");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>The vet's phone, through the stand-in's own endpoint.</summary>
        protected void PlayVet(string reference, string action)
        {
            using (var web = new WebClient()) web.UploadString(Relay.Url + "veto/" + reference + "/" + action, "");
        }
    }

    /// <summary>
    /// Runs test bodies on one thread with a Windows Forms message loop, as the tray does. One for
    /// the whole run: under Mono, every WindowsFormsSynchronizationContext posts to the thread
    /// that made the first one, so no Windows Forms code runs on the test threads.
    /// </summary>
    public static class Ui
    {
        static Control _loop;

        static void Start()
        {
            if (_loop != null) return;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                _loop = new Control();
                _loop.CreateControl();
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                ready.Set();
                Application.Run();
            }) { IsBackground = true, Name = "ui" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
        }

        public static void Run(Action body) => Run(() => { body(); return Task.CompletedTask; });

        public static void Run(Func<Task> body)
        {
            Start();
            var done = new TaskCompletionSource<bool>();
            _loop.BeginInvoke(new Action(async () =>
            {
                try { await body(); done.SetResult(true); }
                catch (Exception e) { done.SetException(e); }
            }));
            if (!done.Task.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("le test ne s'est pas terminé sur le fil de l'interface");
        }

        /// <summary>Answers each dialog of type T that opens (a message box included) with act,
        /// until the returned timer is disposed.</summary>
        public static IDisposable Answer<T>(Action<T> act) where T : Form
        {
            var seen = new HashSet<Form>();
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate
            {
                foreach (var f in Application.OpenForms.OfType<T>().Where(f => f.Visible && seen.Add(f)).ToList()) act(f);
            };
            timer.Start();
            return timer;
        }

        public static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public static async Task Until(Func<bool> done, string what, int seconds = 20)
        {
            for (int i = 0; i < seconds * 10 && !done(); i++) await Task.Delay(100);
            Assert.True(done(), what);
        }
    }
}
