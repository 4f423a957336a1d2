/*
 * Runs the add-in's Bridge inside the test process the way the host application would.
 * Bridge.Start writes one marker file into a fresh temp folder; that file's name without extension
 * is the session used both in the pipe name and inside every request. A background thread stands
 * in for the API thread, taking queued ExternalEvents and running them against one shared
 * UIApplication until Dispose sets the stop flag. Requests are JSON lines written to the named
 * pipe, each answered with one line. CampusRun drives one whole job through a Host and keeps every
 * reply plus per-stage element counts for the campus test collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Revit2020Campus;
using Xunit;

namespace CampusTests
{
    /// <summary>The add-in as the host program runs it: Bridge started, its events run on an API thread, commands sent over its pipe.</summary>
    public sealed class Host : IDisposable
    {
        public readonly Application App = new Application();
        public readonly Bridge Bridge = new Bridge();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "campus-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Thread api;
        public readonly UIApplication UI;
        /// <summary>
        /// Volatile so the API thread's loop sees the flag that Dispose sets from another thread.
        /// </summary>
        private volatile bool stop;
        /// <summary>
        /// Single() throws unless the folder holds exactly one file, which is what lets the marker
        /// name serve as the session.
        /// </summary>
        public string Session { get { return Path.GetFileNameWithoutExtension(Directory.GetFiles(Folder).Single()); } }

        public Host()
        {
            if (Bridge.Start(Folder) != Result.Succeeded) throw new InvalidOperationException("Bridge did not start.");
            var ui = UI = new UIApplication(App);
            // TryTake waits at most 50 ms, so the loop rechecks stop at least that often and
            // Dispose's Join returns promptly. IsBackground keeps a stuck thread from holding the
            // process open.
            api = new Thread(() => { while (!stop) { ExternalEvent e; if (ExternalEvent.Queue.TryTake(out e, 50)) e.Run(ui); } }) { IsBackground = true };
            api.Start();
        }

        /// <summary>
        /// Writes the text exactly as given, adding no newline. Returns the bytes read up to the
        /// first newline or end of stream, without the newline itself.
        /// </summary>
        public string SendLine(string line)
        {
            using (var pipe = new NamedPipeClientStream(".", "Revit2020Campus-" + Session, PipeDirection.InOut))
            {
                // Connect throws if the bridge does not accept within 5000 ms.
                pipe.Connect(5000);
                var bytes = Encoding.UTF8.GetBytes(line);
                pipe.Write(bytes, 0, bytes.Length); pipe.Flush();
                var reply = new MemoryStream(); int b;
                // A connection the bridge closes reads as an empty reply.
                try { while ((b = pipe.ReadByte()) >= 0 && b != '\n') reply.WriteByte((byte)b); }
                catch (IOException) { }
                return Encoding.UTF8.GetString(reply.ToArray());
            }
        }

        /// <summary>
        /// A request that must be answered. Under Mono a pipe connection made just as the previous
        /// one closes can be reset before the bridge reads it; that empty, unread exchange is sent again.
        /// </summary>
        public string Ask(string line)
        {
            string reply = SendLine(line);
            // Retries only once; a second empty reply is returned as it is.
            return reply == "" ? SendLine(line) : reply;
        }

        /// <summary>
        /// Args are round-tripped through the serializer so an anonymous object becomes a
        /// dictionary that can take the session key. The session parameter lets a test send a
        /// session that does not match.
        /// </summary>
        public Dictionary<string, object> Send(string name, object args = null, long? expires = null, string session = null)
        {
            var s = new JavaScriptSerializer { MaxJsonLength = 16000000 };
            var a = args == null ? new Dictionary<string, object>() : s.Deserialize<Dictionary<string, object>>(s.Serialize(args));
            a["session"] = session ?? Session;
            // The default expiry is 17000 ms from now, in Unix milliseconds; passing expires: 1
            // sets it long in the past.
            var line = s.Serialize(new { name, args = a, expires = expires ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 17000 });
            return s.Deserialize<Dictionary<string, object>>(Ask(line + "\n"));
        }

        public static Dictionary<string, object> Ok(Dictionary<string, object> reply)
        {
            // Unwraps a reply: an error key becomes an InvalidOperationException carrying its
            // text, and otherwise the result dictionary is returned.
            if (reply.ContainsKey("error")) throw new InvalidOperationException((string)reply["error"]);
            return (Dictionary<string, object>)reply["result"];
        }

        public void Dispose()
        {
            // Shutdown runs while the API thread is still taking events; after that, stop ends its
            // loop and Join waits for it.
            Bridge.OnShutdown(null);
            stop = true; api.Join();
        }
    }

    /// <summary>One campus run, begin to publish, that the job tests read.</summary>
    public sealed class CampusRun : IDisposable
    {
        public readonly Host Host = new Host();
        public readonly Dictionary<string, Dictionary<string, object>> Replies = new Dictionary<string, Dictionary<string, object>>();
        public readonly Dictionary<string, Dictionary<string, int>> Counts = new Dictionary<string, Dictionary<string, int>>();
        public Document Background;

        public CampusRun()
        {
            Replies["begin"] = Host.Ok(Host.Send("begin", new { job = "test-campus-run" }));
            // Stages go in this fixed order, because a project rejects any stage sent out of turn.
            foreach (var stage in new[] { "datum", "main", "screens", "annexes", "grounds", "landscape", "view" })
            {
                Replies[stage] = Host.Ok(Host.Send(stage));
                // The working document is re-found after every stage as the only open non-family
                // document; Single throws if there are several.
                Background = Host.App.Documents.Single(d => !d.IsFamilyDocument);
                // Counts are keyed by element class name, so Counts["landscape"]["DirectShape"] is
                // the number of DirectShapes before the view stage converts them.
                Counts[stage] = Snapshot(Background);
            }
            Replies["publish"] = Host.Ok(Host.Send("publish"));
        }

        public static Dictionary<string, int> Snapshot(Document d)
        {
            return new FilteredElementCollector(d).WhereElementIsNotElementType().Cast<Element>()
                .GroupBy(e => e.GetType().Name).ToDictionary(g => g.Key, g => g.Count());
        }

        /// <summary>
        /// The published document is the non-family document whose path ends in .rvt.
        /// </summary>
        public Document Published { get { return Host.App.Documents.Single(d => !d.IsFamilyDocument && d.PathName.EndsWith(".rvt")); } }

        public void Dispose() { Host.Dispose(); }
    }

    /// <summary>
    /// Every class in the campus collection shares one CampusRun. The job therefore runs once, and
    /// tests see each other's changes to the published document.
    /// </summary>
    [CollectionDefinition("campus")]
    public sealed class CampusCollection : ICollectionFixture<CampusRun> { }
}
