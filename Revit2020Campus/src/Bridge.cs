/*
 * Exposes Revit to local processes over a named pipe: a background thread accepts connections,
 * each connection carries one newline-terminated JSON command, and the command is queued for
 * Revit's own thread through an external event. Start creates the first pipe, the external event
 * and a marker file whose name holds the random session id and the process id, then launches
 * Listen. Serve reads and parses the line, and Dispatch checks the session id and deadline and
 * enqueues a Work item. Execute, running on Revit's thread, drains that queue and completes each
 * item's task, which Serve turns into a {result} or {error} JSON reply. The gate lock guards the
 * pending queue, the pipe set and the stopping flag, and Cleanup cancels queued work and disposes
 * the pipes in the set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Autodesk.Revit.UI;

namespace Revit2020Campus
{
    // One Revit command as the MCP server sends it: {"name": ..., "args": {...}, "expires": <ms>}.
    public sealed class Request
    {
        /// <summary>
        /// Property names are lowercase so JavaScriptSerializer binds them straight to the JSON
        /// keys.
        /// </summary>
        public string name { get; set; }
        public Dictionary<string, object> args { get; set; }
        /// <summary>
        /// Deadline in Unix milliseconds; Dispatch caps it and Execute rejects work found past it.
        /// </summary>
        public long expires { get; set; }
    }

    public sealed class Bridge : IExternalApplication, IExternalEventHandler
    {
        // Bound pipe connections. A caller is either executing or queued, so
        // this is also the ceiling on pending work.
        private const int MaxClients = 16;
        /// <summary>
        /// Random 32-hex-digit id used in the pipe name and the marker file name, and required as
        /// args.session on every request.
        /// </summary>
        private readonly string session = Guid.NewGuid().ToString("N");
        private readonly ModelTools model = new ModelTools();
        private readonly object gate = new object();
        private readonly LinkedList<Work> pending = new LinkedList<Work>();
        private readonly HashSet<NamedPipeServerStream> pipes = new HashSet<NamedPipeServerStream>();
        private ExternalEvent externalEvent;
        /// <summary>
        /// Volatile because Listen reads it outside the lock.
        /// </summary>
        private volatile bool stopping;
        /// <summary>
        /// Path of the empty marker file; stays null if Start fails before writing it, which
        /// Cleanup allows for.
        /// </summary>
        private string marker;

        public Result OnStartup(UIControlledApplication app)
        {
            return Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Revit2020Campus", "sessions"));
        }

        internal Result Start(string folder)
        {
            try
            {
                // Allow only the signed-in Windows account's local interactive sessions.
                // Platforms without Windows ACLs (Mono on Unix) create the pipe without one.
                var acl = Environment.OSVersion.Platform == PlatformID.Win32NT ? new PipeSecurity() : null;
                if (acl != null)
                {
                    // Some Windows/.NET combinations also allow network logons when
                    // only the current user's SID is explicitly added. Protect the
                    // inherited ACL and revoke NETWORK to close that path.
                    acl.SetAccessRuleProtection(true, false);
                    // A Deny entry for the network SID covers any network logon even when that
                    // account also matches the Allow entry.
                    acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
                    using (var user = WindowsIdentity.GetCurrent())
                        acl.AddAccessRule(new PipeAccessRule(user.User, PipeAccessRights.FullControl, AccessControlType.Allow));
                }
                // Created before any pipe is served, so Dispatch never sees a null event.
                externalEvent = ExternalEvent.Create(this);
                // The first pipe exists before the marker file does, so the name in the marker is
                // already backed by a pipe.
                var first = NewPipe(acl);

                Directory.CreateDirectory(folder);
                using (var process = System.Diagnostics.Process.GetCurrentProcess())
                    marker = Path.Combine(folder, session + "." + process.Id);
                File.WriteAllText(marker, string.Empty);
                new Thread(() => Listen(acl, first)) { IsBackground = true, Name = "Revit MCP" }.Start();
                return Result.Succeeded;
            }
            catch (Exception)
            {
                // Cleanup tolerates a partial start: marker and externalEvent may still be null.
                Cleanup();
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication app)
        {
            Cleanup();
            return Result.Succeeded;
        }

        private NamedPipeServerStream NewPipe(PipeSecurity acl)
        {
            lock (gate)
            {
                while (!stopping && pipes.Count >= MaxClients) Monitor.Wait(gate);
                if (stopping) return null;
                // Every instance shares one name; the 16-instance limit matches MaxClients.
                var pipe = acl == null ? new NamedPipeServerStream("Revit2020Campus-" + session, PipeDirection.InOut,
                    MaxClients, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536) : new NamedPipeServerStream("Revit2020Campus-" + session, PipeDirection.InOut,
                    MaxClients, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536, acl);
                pipes.Add(pipe);
                return pipe;
            }
        }

        private void Cleanup()
        {
            NamedPipeServerStream[] all;
            lock (gate)
            {
                stopping = true;
                // Cancelling makes each waiting Dispatch throw, so its Serve still replies and
                // releases the pipe.
                foreach (var job in pending) job.Done.TrySetCanceled();
                pending.Clear();
                all = new NamedPipeServerStream[pipes.Count];
                pipes.CopyTo(all);
                Monitor.PulseAll(gate);
            }
            // Pipes are disposed outside the lock, using the copy taken under it.
            foreach (var pipe in all) pipe.Dispose();
            try { if (marker != null) File.Delete(marker); } catch (Exception) { }
            if (externalEvent != null) externalEvent.Dispose();
        }

        private void Release(NamedPipeServerStream pipe)
        {
            pipe.Dispose();
            // Removing the pipe frees a slot, and the pulse wakes a NewPipe waiting on the limit.
            lock (gate) { pipes.Remove(pipe); Monitor.Pulse(gate); }
        }

        private void Listen(PipeSecurity acl, NamedPipeServerStream first)
        {
            var pipe = first;
            while (!stopping)
            {
                try
                {
                    // After each connection a new instance is made; null means shutdown began.
                    if (pipe == null) pipe = NewPipe(acl);
                    if (pipe == null) break;
                    pipe.WaitForConnection();
                    // Serve is async void, so it returns at its first await and owns the pipe from
                    // then on, releasing it itself; the loop drops its reference and listens again
                    // at once.
                    Serve(pipe);
                    pipe = null;
                }
                catch (Exception)
                {
                    // A pipe that failed before reaching Serve is still owned here and must be
                    // released.
                    if (pipe != null) { Release(pipe); pipe = null; }
                    // Short pause so a repeated failure does not spin the thread.
                    if (!stopping) Thread.Sleep(100);
                }
            }
        }

        private static async Task<string> ReadRequest(NamedPipeServerStream pipe)
        {
            // One command line per connection.
            var bytes = new byte[4096];
            using (var output = new MemoryStream())
            {
                for (;;)
                {
                    int actual = await pipe.ReadAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                    if (actual == 0) return null;
                    // Looks for a line feed only within the bytes just read.
                    int newline = Array.IndexOf(bytes, (byte)10, 0, actual);
                    int length = newline >= 0 ? newline : actual;
                    // Limit counts the request bytes before the newline, whichever read they came
                    // in.
                    if (output.Length + length > 64000) throw new InvalidDataException("Request too large.");
                    output.Write(bytes, 0, length);
                    if (newline < 0) continue;
                    // The newline must be the last byte read: a 100-byte read with the newline at
                    // index 99 passes, but one with it at index 50 throws.
                    if (newline + 1 != actual) throw new InvalidDataException("Expected one request per connection.");
                    // Throwing UTF-8 decoder, so invalid byte sequences become an error reply.
                    return new UTF8Encoding(false, true).GetString(output.ToArray());
                }
            }
        }

        private static async Task WatchDisconnect(NamedPipeServerStream pipe)
        {
            // Completes when the client closes (a zero-byte read), when the pipe is disposed, or
            // when any further byte arrives.
            try { await pipe.ReadAsync(new byte[1], 0, 1).ConfigureAwait(false); }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        private async void Serve(NamedPipeServerStream pipe)
        {
            try
            {
                // Disposing the pipe after 5 seconds makes a stalled ReadRequest throw; the timer
                // only covers reading, not the wait for Revit.
                var timeout = new Timer(_ => pipe.Dispose(), null, 5000, Timeout.Infinite);
                string line;
                try { line = await ReadRequest(pipe).ConfigureAwait(false); }
                finally { timeout.Dispose(); }
                // Client closed before sending a full line, so nothing is written back.
                if (line == null) return;

                var serializer = new JavaScriptSerializer { MaxJsonLength = 16000000 };
                object reply;
                try
                {
                    // A JSON null deserializes to a null Request, which Dispatch rejects as the
                    // wrong session.
                    object value = await Dispatch(serializer.Deserialize<Request>(line), pipe).ConfigureAwait(false);
                    reply = new { result = value };
                }
                catch (Exception error)
                {
                    // GetBaseException reaches the innermost exception, so the client gets its
                    // message rather than a wrapper's.
                    reply = new { error = error.GetBaseException().Message };
                }
                // The trailing newline frames the reply the same way requests are framed.
                byte[] encoded = Encoding.UTF8.GetBytes(serializer.Serialize(reply) + "\n");
                await pipe.WriteAsync(encoded, 0, encoded.Length).ConfigureAwait(false);
            }
            catch (Exception) { }
            finally { Release(pipe); }
        }

        private sealed class Work
        {
            public Request Request;
            /// <summary>
            /// Continuations run asynchronously so completing this source in Execute does not run
            /// Dispatch's remainder on Revit's thread.
            /// </summary>
            public readonly TaskCompletionSource<object> Done = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            public Task Disconnected;
        }

        private static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        private async Task<object> Dispatch(Request req, NamedPipeServerStream pipe)
        {
            // Reject stale or misrouted work before it can enter Revit's queue.
            object value;
            // string.Equals(object) is true only for a string with the same characters.
            if (req == null || req.args == null || !req.args.TryGetValue("session", out value) || !session.Equals(value)) throw new InvalidOperationException("Wrong Revit session.");
            long now = Now();
            // Caps the deadline at 18 seconds ahead: with now 1000 and expires 50000 it becomes
            // 19000; a missing expires stays 0 and fails the next check.
            req.expires = Math.Min(req.expires, now + 18000);
            if (req.expires <= now) throw new TimeoutException("Request expired before execution.");
            var work = new Work { Request = req, Disconnected = WatchDisconnect(pipe) };
            bool locked = false;
            LinkedListNode<Work> node;
            try
            {
                // Monitor.Enter with ref locked lets finally exit only if the lock was actually
                // taken.
                Monitor.Enter(gate, ref locked);
                if (stopping) throw new InvalidOperationException("Revit is closing.");
                node = pending.AddLast(work);
                try
                {
                    // Accepted and Pending both mean an Execute call will run; on any other result
                    // the node is removed so it is not left queued.
                    var raised = externalEvent.Raise();
                    if (raised != ExternalEventRequest.Accepted && raised != ExternalEventRequest.Pending)
                        throw new InvalidOperationException("Revit cannot process this request: " + raised);
                }
                catch { pending.Remove(node); throw; }
            }
            finally { if (locked) Monitor.Exit(gate); }
            var wake = new CancellationTokenSource();
            Task finished;
            using (wake)
            {
                // Remaining time is at most about 18000 ms, so the int cast cannot overflow.
                Task timeout = Task.Delay((int)Math.Max(0L, req.expires - Now()), wake.Token);
                finished = await Task.WhenAny(work.Done.Task, timeout, work.Disconnected).ConfigureAwait(false);
                // Cancelling stops the delay timer once any of the three tasks has finished.
                wake.Cancel();
                if (finished != work.Done.Task)
                {
                    // If Execute has already dequeued the item, it will complete Done itself, so
                    // the code falls through and waits for that result.
                    locked = false;
                    try
                    {
                        Monitor.Enter(gate, ref locked);
                        // If Revit already removed it, the command may be setting
                        // the completion source on Revit's thread. Do not overwrite.
                        if (node.List != null) { pending.Remove(node); throw new OperationCanceledException("Request cancelled or expired before execution."); }
                    }
                    finally { if (locked) Monitor.Exit(gate); }
                }
            }
            // Rethrows the command's exception, or a cancellation if Cleanup cancelled the item.
            return await work.Done.Task.ConfigureAwait(false);
        }

        public string GetName() { return "Revit 2020 MCP"; }

        /// <summary>
        /// Runs on Revit's thread whenever the raised event is delivered.
        /// </summary>
        public void Execute(UIApplication app)
        {
            int count;
            // Processes only the items queued at entry; anything added meanwhile is left for a
            // later call.
            lock (gate) count = pending.Count;
            for (int i = 0; i < count; i++)
            {
                Work work;
                lock (gate)
                {
                    // Dispatch may have removed timed-out items since the count was taken.
                    if (pending.First == null) break;
                    work = pending.First.Value;
                    pending.RemoveFirst();
                }
                try
                {
                    // A client that has gone or a deadline that has passed skips the command
                    // without touching the model.
                    if (work.Disconnected.IsCompleted || Now() >= work.Request.expires)
                        throw new OperationCanceledException("Request cancelled or expired before execution.");
                    // TrySet is used because Cleanup may already have cancelled this source.
                    work.Done.TrySetResult(model.Execute(app, work.Request));
                }
                catch (Exception error) { work.Done.TrySetException(error); }
            }
        }
    }
}
