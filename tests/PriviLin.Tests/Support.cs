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

// Paths are per user: the tests share one HOME and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriviLin.Tests
{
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

    /// <summary>Runs a test body on a thread with a Windows Forms message loop, as the tray does.</summary>
    public static class Ui
    {
        public static void Run(Func<Task> body)
        {
            Exception failure = null;
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                var ctx = new ApplicationContext();
                SynchronizationContext.Current.Post(async _ =>
                {
                    try { await body(); }
                    catch (Exception e) { failure = e; }
                    finally { ctx.ExitThread(); }
                }, null);
                Application.Run(ctx);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!thread.Join(TimeSpan.FromSeconds(60))) throw new TimeoutException("la boucle de l'interface ne s'est pas arrêtée");
            if (failure != null) throw new Exception(failure.Message, failure);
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
