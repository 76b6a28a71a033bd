/*
 * Shared test plumbing. A base class isolates the agent's folders under common and local
 * application data for each test, and checks the internet-check host before any test runs. Helpers
 * wait on a task or a condition with a deadline, and a loopback HTTP server plays the monitoring
 * server's part. Because the base class moves fixed machine folders, tests must run one at a time,
 * which the assembly attribute enforces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The agent keeps its files in fixed machine folders and static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valmevo.MonitorAgent.Tests
{
    /// <summary>
    /// Moves the agent's folders (CommonApplicationData and LocalApplicationData "Valmevo") aside
    /// for one test and puts them back after it, so each test starts clean and leaves nothing.
    /// </summary>
    public abstract class AgentFilesTest : IDisposable
    {
        /// <summary>
        /// Both folders are moved aside and restored around each test; the window's settings file
        /// lives under the local one.
        /// </summary>
        private static readonly string[] Folders =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valmevo"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valmevo")
        };

        // Under Mono, loading System.Web in the test host's AppDomain hides its appSettings: the
        // internet checks read InternetCheckHost (127.0.0.1 in App.config) before any test runs.
        static AgentFilesTest()
        {
            // Checks the NetworkUtils of both Core and the window assembly. The second is found by
            // name, and true makes a missing type throw.
            foreach (var type in new[] { typeof(Core.NetworkUtils), Type.GetType("LanreTra.NetworkUtils, LorviFen", true) })
            {
                // Forces the static constructor to run, so the private field holds its configured
                // value before it is read.
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                var host = type.GetField("InternetCheckHost", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                if (!"127.0.0.1".Equals(host)) throw new InvalidOperationException("InternetCheckHost is " + host);
            }
        }

        protected AgentFilesTest()
        {
            // Renames any existing folder to a ".before-tests" name. Directory.Move throws if a
            // folder with that name is already there.
            foreach (var folder in Folders)
                if (Directory.Exists(folder)) Directory.Move(folder, folder + ".before-tests");
        }

        public virtual void Dispose()
        {
            foreach (var folder in Folders)
            {
                // Deletes whatever the test wrote, then moves the saved folder back.
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                if (Directory.Exists(folder + ".before-tests")) Directory.Move(folder + ".before-tests", folder);
            }
        }

        /// <summary>Runs a task that continues on the WinForms thread, pumping its messages.</summary>
        protected static void RunOnUiThread(Func<Task> action)
        {
            // With the WinForms context installed, awaits inside the action resume on this thread,
            // where DoEvents below runs them.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Task task = action();
            // A 60-second limit, so a hung task fails with "timed out" instead of stalling the
            // run.
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            while (!task.IsCompleted && DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(task.IsCompleted, "timed out");
            // Rethrows the task's own exception rather than an AggregateException.
            task.GetAwaiter().GetResult();
        }

        protected static bool WaitUntil(Func<bool> condition, int seconds = 30)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < deadline) Thread.Sleep(50);
            // Checks once more after the deadline, so a condition that has just become true still
            // passes.
            return condition();
        }
    }

    /// <summary>
    /// The monitoring server's peer on 127.0.0.1: GET /api/sites and listed files answer 200,
    /// POSTs are recorded and answered with PostStatus.
    /// </summary>
    public sealed class LoopbackServer : IDisposable
    {
        public class Post
        {
            public string Path;
            public string ApiKey;
            public string Body;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Post> _posts = new List<Post>();
        private readonly List<string> _gets = new List<string>();

        public string Url { get; }
        public int PostStatus { get; set; } = 200;
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();
        public List<Post> Posts { get { lock (_posts) return _posts.ToList(); } }
        public List<string> Gets { get { lock (_gets) return _gets.ToList(); } }

        public LoopbackServer()
        {
            // Binding port 0 lets the OS pick a free port, which is then released for HttpListener
            // to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // Requests are served on a pool thread, which is why Posts and Gets lock their lists
            // and return copies.
            Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                string path = context.Request.Url.AbsolutePath;
                byte[] body = new byte[0];
                if (context.Request.HttpMethod == "POST")
                {
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        // Records the X-API-Key header along with the body, because tests check
                        // which key was sent.
                        var post = new Post { Path = path, ApiKey = context.Request.Headers["X-API-Key"], Body = reader.ReadToEnd() };
                        lock (_posts) _posts.Add(post);
                    }
                    context.Response.StatusCode = PostStatus;
                }
                else
                {
                    lock (_gets) _gets.Add(path);
                    // GET /api/sites answers 200 with an empty body, and other paths answer 200
                    // with their stored bytes or 404. TryGetValue sets body to null on a miss, so
                    // it is reset to an empty array.
                    context.Response.StatusCode = path == "/api/sites" || Files.TryGetValue(path, out body) ? 200 : 404;
                    body = body ?? new byte[0];
                }
                context.Response.OutputStream.Write(body, 0, body.Length);
                // Closing the response sends it, so each request gets exactly one reply.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
