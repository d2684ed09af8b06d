/*
 * Runs the engine script as a hidden Windows PowerShell child process and exchanges one JSON
 * message per line with it. Call gives each request a numeric id, parks a pending task under it
 * and writes the request to stdin, while a background thread reads stdout, completes the matching
 * task on a res reply and forwards every other message as an event on the WPF dispatcher. A second
 * thread drains stderr into the log and a short ring of recent lines. Start must run before Call,
 * and when stdout closes, every open call and an unfinished Ready fail.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace JallaLin.Core
{
    public sealed class EngineException : Exception { public EngineException(string message) : base(message) { } }

    /// <summary>Startet die PowerShell-Engine und spricht JSON Lines (RS-getrennt) über stdin/stdout.</summary>
    public sealed class EngineClient : IDisposable
    {
        private const char RS = '\u001e';
        private Process _p;
        private StreamWriter _in;
        private readonly object _writeLock = new object();
        /// <summary>
        /// Calls awaiting their reply, keyed by request id; whichever comes first, the reply or the
        /// shutdown, removes the entry.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode>> _pending = new ConcurrentDictionary<int, TaskCompletionSource<JsonNode>>();
        /// <summary>
        /// Completed by the engine's ready message, or failed if output ends before it arrives.
        /// </summary>
        private readonly TaskCompletionSource<bool> _ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly Queue<string> _errLines = new Queue<string>();
        private int _id;

        /// <summary>Async-Ereignisse der Engine.</summary>
        public event Action<string, JsonObject> EventReceived;
        public event Action Exited;

        public Task Ready { get { return _ready.Task; } }
        public bool IsRunning { get { return _p != null && !_p.HasExited; } }
        /// <summary>
        /// Joins the last 12 non-blank lines from the kept stderr lines in arrival order, so a failed
        /// startup can show what the engine printed.
        /// </summary>
        public string ErrorTail { get { lock (_errLines) { return string.Join(Environment.NewLine, _errLines.Where(x => !string.IsNullOrWhiteSpace(x)).TakeLast(12)); } } }

        public void Start(string enginePath)
        {
            var psi = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"),
                Arguments = "-NoProfile -NoLogo -NonInteractive -ExecutionPolicy Bypass -File \"" + enginePath + "\" -Lang " + Lang.Code,
                UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false),
                CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(enginePath)
            };
            _p = Process.Start(psi);
            // UTF-8 without a byte order mark, so the engine's first line does not begin with
            // stray bytes; Write flushes each message itself.
            _in = new StreamWriter(_p.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = false, NewLine = "\n" };

            var reader = new Thread(ReadLoop) { IsBackground = true, Name = "Engine-stdout" };
            reader.Start();
            var errReader = new Thread(() =>
            {
                // Keeps at most the 40 most recent lines and drops older ones.
                try { string line; while ((line = _p.StandardError.ReadLine()) != null) { Log.Write("Engine stderr: " + line); lock (_errLines) { _errLines.Enqueue(line); while (_errLines.Count > 40) _errLines.Dequeue(); } } }
                catch { }
            }) { IsBackground = true, Name = "Engine-stderr" };
            errReader.Start();
        }

        private void ReadLoop()
        {
            try
            {
                string raw;
                while ((raw = _p.StandardOutput.ReadLine()) != null)
                {
                    if (raw.Length == 0) continue;
                    // Only lines beginning with the separator character are protocol messages;
                    // anything else the script prints is only logged.
                    if (raw[0] != RS) { Log.Write("Engine: " + raw); continue; }
                    JsonObject o;
                    try { o = JsonNode.Parse(raw.AsSpan(1).ToString()) as JsonObject; } catch (Exception ex) { Log.Write("Engine-JSON unlesbar: " + ex.Message); continue; }
                    if (o == null) continue;
                    var t = J.S(o, "t");
                    if (t == "res")
                    {
                        // A reply without an id uses -1, which matches no pending call because ids
                        // start at 1.
                        int id = o["id"] == null ? -1 : o["id"].GetValue<int>();
                        TaskCompletionSource<JsonNode> tcs;
                        if (_pending.TryRemove(id, out tcs))
                        {
                            if (J.B(o, "ok")) tcs.TrySetResult(o["data"]);
                            else tcs.TrySetException(new EngineException(J.S(o, "error").Length > 0 ? J.S(o, "error") : Lang.T("Unbekannter Fehler")));
                        }
                    }
                    else
                    {
                        if (t == "ready") _ready.TrySetResult(true);
                        // Events, ready included, run on the UI thread so handlers may touch
                        // controls; without a running Application they are dropped.
                        Ui(() => { var h = EventReceived; if (h != null) h(t, o); });
                    }
                }
            }
            catch (Exception ex) { Log.Write("Engine-Lesefehler: " + ex.Message); }
            // Prozess beendet: alle offenen Aufrufe fehlschlagen lassen
            foreach (var id in _pending.Keys.ToList())
            { TaskCompletionSource<JsonNode> tcs; if (_pending.TryRemove(id, out tcs)) tcs.TrySetException(new EngineException(Lang.T("Die Engine wurde beendet."))); }
            // Has no effect if Ready already succeeded; otherwise the stderr tail is appended to
            // the message.
            _ready.TrySetException(new EngineException(Lang.T("Die Engine wurde beendet, bevor sie bereit war.") + (ErrorTail.Length > 0 ? Environment.NewLine + ErrorTail : "")));
            Ui(() => { var h = Exited; if (h != null) h(); });
        }

        private static void Ui(Action a) { var d = Application.Current == null ? null : Application.Current.Dispatcher; if (d != null) d.BeginInvoke(a); }

        /// <summary>Sendet eine Anweisung und liefert das data-Feld der Antwort.</summary>
        public Task<JsonNode> Call(string cmd, object args = null)
        {
            if (!IsRunning) return Task.FromException<JsonNode>(new EngineException(Lang.T("Die Engine läuft nicht.")));
            var id = Interlocked.Increment(ref _id);
            var tcs = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before writing, so a reply that arrives immediately finds its task.
            _pending[id] = tcs;
            JsonObject o = args as JsonObject;
            // A JsonObject is used as is and gains id and cmd; other arguments are serialized, and
            // those that do not serialize to an object become an empty request.
            if (o == null) o = (args == null ? null : JsonSerializer.SerializeToNode(args) as JsonObject) ?? new JsonObject();
            o["id"] = id;
            o["cmd"] = cmd;
            Write(o.ToJsonString());
            return tcs.Task;
        }

        private void Write(string line)
        {
            // The lock keeps concurrent requests from interleaving within a line, and the explicit
            // Flush is needed because AutoFlush is off.
            lock (_writeLock) { _in.Write(line); _in.Write('\n'); _in.Flush(); }
        }

        public void Dispose()
        {
            // Asks the engine to quit, closes stdin, then waits three seconds before killing the
            // process and its children, and at last releases the process's handles; each step is
            // guarded on its own so one failure does not skip the rest.
            try { if (IsRunning) Write("{\"cmd\":\"quit\"}"); } catch { }
            try { lock (_writeLock) { if (_in != null) _in.Close(); } } catch { }
            try { if (_p != null && !_p.WaitForExit(3000)) _p.Kill(true); } catch { }
            try { if (_p != null) _p.Dispose(); } catch { }
        }
    }
}
