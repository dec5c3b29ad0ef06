/*
 * Collects named usage events, keeps them in events.json under a directory, and uploads them in
 * batches through a transport. Track queues allowed names in memory, and Schedule starts at most
 * one thread-pool worker. The worker drains the queue, merges it with the stored file, rewrites
 * the file, sends up to 50 events and drops those accepted. A generation counter, bumped by
 * Configure, lets the worker and an in-flight HTTP request notice that the setting changed. A
 * five-minute timer retries stored events, and disabling deletes the stored files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Norvetra
{
    /// <summary>
    /// Stored and uploaded record; Id and Installation must be 32-digit GUID text without dashes,
    /// and Utc must lie within the last seven days to survive Read.
    /// </summary>
    public class UsageEvent
    {
        public string Id;
        public string Installation;
        public string Version;
        public string Event;
        public DateTime Utc;
    }

    /// <summary>
    /// Delivers one batch of usage events; true means the batch was accepted.
    /// </summary>
    internal interface IUsageTransport
    {
        bool Send(UsageEvent[] events);
    }

    /// <summary>
    /// Posts events as JSON and keeps a reference to the in-flight request so Cancel, called from
    /// another thread, can abort it.
    /// </summary>
    internal sealed class HttpUsageTransport : IUsageTransport
    {
        private readonly object requestGate = new object();
        private HttpWebRequest active;
        private readonly string endpoint;

        internal HttpUsageTransport(string address)
        {
            endpoint = address;
        }

        /// <summary>
        /// Aborts whatever request is current and swallows any exception from Abort; with no
        /// request in flight it does nothing.
        /// </summary>
        internal void Cancel()
        {
            lock (requestGate)
                if (active != null)
                    try
                    {
                        active.Abort();
                    }
                    catch
                    {
                    }
        }
        /// <summary>
        /// Interface entry point with no permission check.
        /// </summary>
        public bool Send(UsageEvent[] events)
        {
            return Send(events, delegate { return true; });
        }

        /// <summary>
        /// permitted is checked after the request is published to active but before the body is
        /// written, so a Cancel or a disable in that window either aborts the request or makes the
        /// send return false. Only status 200 counts as accepted.
        /// </summary>
        internal bool Send(UsageEvent[] events, Func<bool> permitted)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = 5000;
            request.ReadWriteTimeout = 5000;
            request.AllowAutoRedirect = false;
            // Timestamps are sent as round-trip ISO text in UTC, and the event name is sent under
            // the key eventName.
            byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new
            {
                events = events.Select(e => new { id = e.Id, installation = e.Installation, version = e.Version, eventName = e.Event, utc = e.Utc.ToUniversalTime().ToString("o") }).ToArray()
            }));
            request.ContentLength = body.LongLength;
            lock (requestGate) active = request;
            try
            {
                if (!permitted())
                {
                    request.Abort();
                    return false;
                }
                using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    return response.StatusCode == HttpStatusCode.OK;
            }
            finally
            {
                // Clears active only if it still refers to this request, so a request published by
                // an overlapping Send is not lost.
                lock (requestGate) if (ReferenceEquals(active, request)) active = null;
            }
        }
    }

    /// <summary>
    /// All shared fields are read and written under gate; file and network work runs only on the
    /// pool-thread worker.
    /// </summary>
    internal sealed class UsageStatistics : IDisposable
    {
        internal const string CurrentVersion = "0.95.3";
        /// <summary>
        /// Cap on events kept on disk; the oldest are dropped first.
        /// </summary>
        internal const int MaximumEvents = 1000;
        /// <summary>
        /// Cap on names queued in memory between worker passes; further Track calls are dropped
        /// until the worker drains the queue.
        /// </summary>
        internal const int MaximumPending = 256;
        internal static readonly string[] Allowed = new[] { "app_start", "task_created", "task_started", "task_completed", "timer_started", "tool_opened", "files_collected", "file_opened", "settings_changed", "error_storage", "error_application", "error_save", "recovery_success", "recovery_failed", "unclean_start" };

        private readonly string root;
        private readonly object gate = new object();
        private readonly Queue<string> pending = new Queue<string>();
        /// <summary>
        /// Signalled whenever no worker is running; WaitForTest blocks on it.
        /// </summary>
        private readonly ManualResetEvent idle = new ManualResetEvent(true);
        private readonly IUsageTransport transport;
        private readonly Timer retry;
        private bool enabled;
        private bool running;
        private bool disposed;
        /// <summary>
        /// Incremented by every Configure; the worker compares it with the value it read to detect
        /// a change mid-pass.
        /// </summary>
        private int generation;
        internal Exception LastErrorForTest;

        internal UsageStatistics(string directory) : this(directory, null) { }

        internal UsageStatistics(string directory, IUsageTransport sender)
        {
            root = directory;
            transport = sender;
            // First fires after five minutes and then every five minutes, so stored events are
            // retried even when Track is never called.
            retry = new Timer(_ => Schedule(), null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
        }

        /// <summary>
        /// Discards queued names and bumps the generation even when the value is unchanged.
        /// Disabling also aborts an HTTP upload, and the scheduled worker then deletes the stored
        /// files instead of flushing them.
        /// </summary>
        internal void Configure(bool value)
        {
            lock (gate)
            {
                if (disposed) return;
                enabled = value;
                generation++;
                pending.Clear();
            }
            if (!value)
            {
                HttpUsageTransport active = transport as HttpUsageTransport;
                if (active != null) active.Cancel();
            }
            Schedule();
        }

        internal void Track(string name)
        {
            // Unknown names are dropped before the lock is taken.
            if (!Allowed.Contains(name))
                return;
            lock (gate)
            {
                if (!enabled || disposed || pending.Count >= MaximumPending)
                    return;
                pending.Enqueue(name);
            }
            Schedule();
        }

        /// <summary>
        /// running keeps one worker at a time; a call made while it runs is absorbed, because the
        /// worker loops again when pending is non-empty or the generation has changed.
        /// </summary>
        private void Schedule()
        {
            lock (gate)
            {
                if (disposed || running)
                    return;
                running = true;
                idle.Reset();
                ThreadPool.QueueUserWorkItem(_ => Work());
            }
        }

        /// <summary>
        /// Accepts only the 32-hex-digit form without dashes; null is treated as an empty string
        /// and rejected.
        /// </summary>
        private static bool GuidText(string text)
        {
            Guid value;
            return Guid.TryParseExact(text ?? "", "N", out value);
        }

        /// <summary>
        /// A missing file, a file over 256 KiB, or any read or parse failure yields an empty list.
        /// Entries with bad ids, unknown names, or timestamps outside the range of seven days ago
        /// to five minutes ahead are filtered out.
        /// </summary>
        private List<UsageEvent> Read()
        {
            try
            {
                string path = Path.Combine(root, "events.json");
                if (!File.Exists(path) || new FileInfo(path).Length > 256 * 1024)
                    return new List<UsageEvent>();
                return (new JavaScriptSerializer().Deserialize<List<UsageEvent>>(File.ReadAllText(path)) ?? new List<UsageEvent>())
                    .Where(e => e != null && GuidText(e.Id) && GuidText(e.Installation) && Allowed.Contains(e.Event)
                        && e.Utc >= DateTime.UtcNow.AddDays(-7) && e.Utc <= DateTime.UtcNow.AddMinutes(5)).ToList();
            }
            catch { return new List<UsageEvent>(); }
        }

        /// <summary>
        /// Writes a temp file flushed to disk, then swaps it into place. When the JSON exceeds
        /// 256000 characters, the oldest entries are removed one at a time until it fits.
        /// </summary>
        private void Write(List<UsageEvent> list)
        {
            Directory.CreateDirectory(root);
            string path = Path.Combine(root, "events.json");
            string temp = path + ".tmp";
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string text = serializer.Serialize(list);
            while (text.Length > 256000 && list.Count > 0)
            {
                list.RemoveAt(0);
                text = serializer.Serialize(list);
            }
            using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(path))
            {
                // If Replace is refused and the target is not read-only, MoveFileEx is tried with
                // flags 9; if that also fails, the original exception is rethrown.
                try { File.Replace(temp, path, null); }
                catch (UnauthorizedAccessException)
                {
                    if ((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0 || !MoveFileEx(temp, path, 9))
                        throw;
                }
            }
            else File.Move(temp, path);
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool MoveFileEx(string oldPath, string newPath, int flags);

        /// <summary>
        /// Also deletes installation.txt, so re-enabling later starts with a fresh installation id.
        /// </summary>
        private void Clear()
        {
            foreach (string name in new[] { "events.json", "events.json.tmp", "installation.txt" })
            {
                string path = Path.Combine(root, name);
                if (File.Exists(path)) File.Delete(path);
            }
        }

        /// <summary>
        /// Loops until a pass ends with nothing pending and an unchanged generation. Each pass
        /// snapshots enabled, generation and the queue under the lock, then does file and network
        /// work outside it. Exceptions are stored in LastErrorForTest, and the loop still reaches
        /// the exit check.
        /// </summary>
        private void Work()
        {
            while (true)
            {
                bool local;
                int current;
                string[] events;
                lock (gate)
                {
                    local = enabled;
                    current = generation;
                    events = pending.ToArray();
                    pending.Clear();
                }
                try
                {
                    if (!local)
                        Clear();
                    else
                    {
                        Directory.CreateDirectory(root);
                        string id = File.Exists(Path.Combine(root, "installation.txt")) ? File.ReadAllText(Path.Combine(root, "installation.txt")) : "";
                        // A missing or malformed id is replaced with a new one, and the filter on
                        // the next line then drops stored events from any other installation.
                        if (!GuidText(id)) { id = Guid.NewGuid().ToString("N"); File.WriteAllText(Path.Combine(root, "installation.txt"), id); }
                        var list = Read().Where(e => e.Installation == id).ToList();
                        foreach (string value in events)
                            list.Add(new UsageEvent { Id = Guid.NewGuid().ToString("N"), Installation = id, Version = CurrentVersion, Event = value, Utc = DateTime.UtcNow });
                        // Keeps the newest 1000 entries; for example, 1005 entries skip the first
                        // 5.
                        list = list.Skip(Math.Max(0, list.Count - MaximumEvents)).ToList();
                        // Saved before sending, so newly queued names survive a failed or refused
                        // upload.
                        Write(list);
                        UsageEvent[] batch = list.Take(50).ToArray();
                            bool network;
                            // Re-checked under the lock so that a Configure or Dispose during the
                            // file work prevents the send.
                            lock (gate) network = enabled && generation == current && !disposed;
                            if (network && transport != null && batch.Length > 0 && SendBatch(batch, current))
                            {
                                HashSet<string> sent = new HashSet<string>(batch.Select(e => e.Id));
                                // Accepted events are removed by Id and the file is rewritten; the
                                // rest wait for the next pass or the timer.
                                list.RemoveAll(e => sent.Contains(e.Id));
                                Write(list);
                            }
                    }
                }
                catch (Exception error)
                {
                    LastErrorForTest = error;
                }
                lock (gate)
                {
                    // continue restarts the loop and releases the lock on leaving the block;
                    // running stays true, so no second worker starts.
                    if (generation != current || pending.Count > 0)
                        continue;
                    running = false;
                    idle.Set();
                    break;
                }
            }
        }

        /// <summary>
        /// For HTTP, the permission callback re-checks the epoch just before the body is written;
        /// other transports get no such check.
        /// </summary>
        private bool SendBatch(UsageEvent[] batch, int epoch)
        {
            HttpUsageTransport http = transport as HttpUsageTransport;
            if (http != null)
                return http.Send(batch, delegate
                {
                    lock (gate) return enabled && generation == epoch && !disposed;
                });
            return transport.Send(batch);
        }

        internal bool WaitForTest(int milliseconds)
        {
            return idle.WaitOne(milliseconds);
        }

        internal UsageEvent[] ReadBatchForTest()
        {
            return Read().ToArray();
        }

        /// <summary>
        /// Stops new workers from starting and aborts an in-flight upload, but does not wait; a
        /// worker already running finishes its current pass without sending.
        /// </summary>
        public void Dispose()
        {
            lock (gate) disposed = true;
            HttpUsageTransport active = transport as HttpUsageTransport;
            if (active != null) active.Cancel();
            retry.Dispose();
        }
    }
}
