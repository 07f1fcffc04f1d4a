/*
 * Runs a console helper that owns one inbound named pipe, splits the byte stream from the single
 * connected client into fixed 328-byte frames, and sends each valid frame as one UDP datagram to
 * every target. Main parses arguments, opens a non-blocking UDP socket, creates the pipe, then
 * starts a pipe thread (PipeLoop, Consume, Forward) and an optional parent watcher, and itself
 * loops forever emitting status. The threads share the Interlocked counters and the volatile
 * connected flag, and all output goes through Emit as JSON lines. Exit codes are 2 for bad
 * arguments, 3 when the pipe cannot be created, 4 when the socket fails, and 0 when the parent
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ValroNia.GameLink
{
    /// <summary>
    /// Game Link creates the named pipe \\.\pipe\vnm_swgr and takes the game's
    /// 328-byte motion frames off it. It sends each valid frame over UDP to the
    /// configured targets (by default loopback port 4126).
    ///
    /// Only one instance may own the pipe. A second one exits at once with
    /// code 3 and the event pipe-taken.
    ///
    /// Status, events and errors are written to standard output as JSON lines.
    /// If a parent process id is given, the helper exits when that process ends.
    /// </summary>
    static class Program
    {
        const string VERSION = "1.0.0";

        /// <summary>
        /// Every frame is exactly this long, and a valid header repeats this value in bytes 6-7.
        /// </summary>
        const int FRAME_SIZE = 328;
        const int FRAME_VERSION = 1;
        /// <summary>
        /// Size of one ReadFile and of the pipe's inbound buffer; the accumulator in PipeLoop is
        /// this plus one frame.
        /// </summary>
        const int PIPE_BUFFER = 64 * 1024;

        // Win32 pipe flags the framework does not expose.
        const uint PIPE_ACCESS_INBOUND = 0x00000001;
        /// <summary>
        /// Makes creation fail with access denied if any process already has a pipe of this name,
        /// which is how a second instance is detected.
        /// </summary>
        const uint FILE_FLAG_FIRST_PIPE_INSTANCE = 0x00080000;
        const uint PIPE_TYPE_BYTE_READMODE_BYTE_WAIT = 0x00000000;
        /// <summary>
        /// Remote clients are refused, so only processes on this machine can connect.
        /// </summary>
        const uint PIPE_REJECT_REMOTE_CLIENTS = 0x00000008;
        const int ERROR_ACCESS_DENIED = 5;
        const int ERROR_PIPE_BUSY = 231;
        const int ERROR_PIPE_CONNECTED = 535;

        /// <summary>
        /// Must match the Win32 SECURITY_ATTRIBUTES layout; nLength has to be set to the marshalled
        /// size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateNamedPipeW(
            string name, uint openMode, uint pipeMode, uint maxInstances,
            uint outBufferSize, uint inBufferSize, uint defaultTimeout,
            ref SECURITY_ATTRIBUTES sa);

        /// <summary>
        /// Same Win32 entry point, declared with a raw pointer so IntPtr.Zero can be passed to
        /// create the pipe with default security.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateNamedPipeW")]
        static extern SafeFileHandle CreateNamedPipeNoSa(
            string name, uint openMode, uint pipeMode, uint maxInstances,
            uint outBufferSize, uint inBufferSize, uint defaultTimeout,
            IntPtr sa);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ConnectNamedPipe(SafeFileHandle pipe, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DisconnectNamedPipe(SafeFileHandle pipe);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ReadFile(SafeFileHandle file, byte[] buffer, uint toRead, out uint read, IntPtr overlapped);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(
            string sddl, uint revision, out IntPtr sd, out uint size);

        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr mem);

        static string pipeName = "vnm_swgr";
        /// <summary>
        /// Filled by --to; if still empty after parsing, Main adds loopback port 4126.
        /// </summary>
        static readonly List<IPEndPoint> targets = new List<IPEndPoint>();
        static int parentPid = 0;
        /// <summary>
        /// Zero disables status lines; the main loop then only sleeps.
        /// </summary>
        static int statusMs = 2000;
        static readonly object outLock = new object();

        static Socket udp;

        /// <summary>
        /// Written by the pipe thread and read by the status loop, so every access goes through
        /// Interlocked.
        /// </summary>
        static long frames, sent, badFrames, skippedBytes, udpErrors, connects;
        static volatile bool connected;

        static int Main(string[] args)
        {
            var parseErr = ParseArgs(args);
            // --version wins only if it comes before any argument that fails to parse.
            if (parseErr == "version") { Console.WriteLine(VERSION); return 0; }
            if (parseErr != null)
            {
                Emit("{\"t\":\"error\",\"error\":" + Json(parseErr) + "}");
                Console.Error.WriteLine("usage: GameLink.exe [--pipe vnm_swgr] " +
                    "[--to host:port]... [--parent pid] [--status-ms ms]");
                return 2;
            }
            // The default target is added only when no --to was given, so an explicit list
            // replaces it.
            if (targets.Count == 0) targets.Add(new IPEndPoint(IPAddress.Loopback, 4126));

            try
            {
                udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                udp.Blocking = false;
                // Do not let an unreachable port turn into spurious errors.
                try
                {
                    // The one-byte zero buffer switches the Windows connection-reset reporting
                    // off; platforms without this control throw, and that is ignored.
                    const int SIO_UDP_CONNRESET = unchecked((int)0x9800000C);
                    udp.IOControl(SIO_UDP_CONNRESET, new byte[] { 0 }, null);
                }
                catch (Exception) { }
            }
            catch (Exception e)
            {
                Emit("{\"t\":\"error\",\"error\":" + Json("cannot open a UDP socket: " + e.Message) + "}");
                return 4;
            }

            SafeFileHandle pipe = CreatePipe();
            if (pipe == null) return 3;

            var toParts = new List<string>();
            foreach (var t in targets) toParts.Add(Json(t.ToString()));
            Emit("{\"t\":\"event\",\"event\":\"listening\",\"version\":" + Json(VERSION) +
                 ",\"pipe\":" + Json("\\\\.\\pipe\\" + pipeName) +
                 ",\"targets\":[" + string.Join(",", toParts.ToArray()) + "]" +
                 ",\"pid\":" + Process.GetCurrentProcess().Id + "}");

            // The watcher is only started for a positive pid, and background threads do not keep
            // the process alive.
            if (parentPid > 0) new Thread(WatchParent) { IsBackground = true }.Start();

            // Above-normal priority keeps the pipe drained while the game writes frames.
            new Thread(() => PipeLoop(pipe)) { IsBackground = true, Priority = ThreadPriority.AboveNormal }.Start();

            long lastFrames = 0;
            var rate = Stopwatch.StartNew();
            while (true)
            {
                // With status off the loop still sleeps in one-second steps and never ends; the
                // process exits only through Environment.Exit or when killed.
                Thread.Sleep(statusMs > 0 ? statusMs : 1000);
                if (statusMs > 0)
                {
                    long f = Interlocked.Read(ref frames);
                    double el = rate.Elapsed.TotalSeconds;
                    rate.Restart();
                    // Rate is frames since the previous report over the real elapsed time, e.g.
                    // 120 new frames over 2.0 s gives 60.0.
                    double fps = el > 0 ? (f - lastFrames) / el : 0;
                    lastFrames = f;
                    Emit(string.Format(CultureInfo.InvariantCulture,
                        "{{\"t\":\"status\",\"connected\":{0},\"frames\":{1},\"sent\":{2}," +
                        "\"badFrames\":{3},\"skippedBytes\":{4},\"udpErrors\":{5},\"connects\":{6},\"fps\":{7:0.0}}}",
                        connected ? "true" : "false", f, Interlocked.Read(ref sent),
                        Interlocked.Read(ref badFrames), Interlocked.Read(ref skippedBytes),
                        Interlocked.Read(ref udpErrors), Interlocked.Read(ref connects), fps));
                }
            }
        }

        /// <summary>Returns null, or an error message. Returns "version" for --version.</summary>
        static string ParseArgs(string[] args)
        {
            // Every option except --version consumes the next argument as its value, and a later
            // repeat of an option overwrites the earlier one, except --to, which appends.
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--version" || a == "-v") return "version";
                if (i + 1 >= args.Length) return "missing a value after " + a;
                string v = args[++i];
                if (a == "--pipe")
                {
                    // Only letters, digits, underscore, hyphen and dot are accepted, so the name
                    // cannot add path separators to the pipe path.
                    foreach (char c in v)
                        if (!(char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.')) return "bad pipe name: " + v;
                    if (v.Length == 0 || v.Length > 200) return "bad pipe name: " + v;
                    pipeName = v;
                }
                else if (a == "--to")
                {
                    var ep = ParseTarget(v);
                    if (ep == null) return "bad target (want host:port): " + v;
                    targets.Add(ep);
                }
                else if (a == "--parent")
                {
                    // NumberStyles.None rejects signs and spaces; zero is rejected explicitly.
                    if (!int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out parentPid) || parentPid <= 0)
                        return "bad parent pid: " + v;
                }
                else if (a == "--status-ms")
                {
                    // Zero is allowed and turns status off; the upper limit is ten minutes.
                    if (!int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out statusMs) || statusMs > 600000)
                        return "bad status interval: " + v;
                }
                else return "unknown argument: " + a;
            }
            return null;
        }

        static IPEndPoint ParseTarget(string s)
        {
            // The last colon separates the port, so a colon-bearing host still parses, but any
            // IPv6 result is rejected below.
            int colon = s.LastIndexOf(':');
            // A colon at the start (no host) or at the end (no port) is rejected.
            if (colon <= 0 || colon == s.Length - 1) return null;
            int port;
            if (!int.TryParse(s.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535) return null;
            string host = s.Substring(0, colon);
            IPAddress ip;
            if (!IPAddress.TryParse(host, out ip))
            {
                try
                {
                    // For a host name the first IPv4 address returned is used; a lookup failure
                    // makes the target invalid.
                    foreach (var a in Dns.GetHostAddresses(host))
                        if (a.AddressFamily == AddressFamily.InterNetwork) { ip = a; break; }
                }
                catch (Exception) { return null; }
            }
            // Covers both a literal IPv6 address and a name with no IPv4 address.
            if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork) return null;
            return new IPEndPoint(ip, port);
        }

        static SafeFileHandle CreatePipe()
        {
            string full = "\\\\.\\pipe\\" + pipeName;
            uint openMode = PIPE_ACCESS_INBOUND | FILE_FLAG_FIRST_PIPE_INSTANCE;
            uint pipeMode = PIPE_TYPE_BYTE_READMODE_BYTE_WAIT | PIPE_REJECT_REMOTE_CLIENTS;

            SafeFileHandle h = null;
            IntPtr sd = IntPtr.Zero;
            try
            {
                string userSid = WindowsIdentity.GetCurrent().User.Value;
                // The DACL is protected and grants generic all to the current user only; the SACL
                // gives a medium mandatory label with no-write-up, so lower-integrity processes
                // cannot write to the pipe.
                string sddl = "D:P(A;;GA;;;" + userSid + ")S:(ML;;NW;;;ME)";
                uint sdLen;
                if (ConvertStringSecurityDescriptorToSecurityDescriptorW(sddl, 1, out sd, out sdLen))
                {
                    var attrs = new SECURITY_ATTRIBUTES();
                    attrs.nLength = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES));
                    attrs.lpSecurityDescriptor = sd;
                    attrs.bInheritHandle = 0;
                    // One instance, no outbound buffer, default timeout; the pipe only ever serves
                    // one client at a time.
                    h = CreateNamedPipeW(full, openMode, pipeMode, 1, 0, PIPE_BUFFER, 0, ref attrs);
                }
            }
            catch (Exception) { h = null; }
            finally
            {
                // The descriptor is freed whether creation succeeded or threw.
                if (sd != IntPtr.Zero) LocalFree(sd);
            }

            if (h == null || h.IsInvalid)
            {
                // A null handle means the descriptor step failed rather than the pipe call, so
                // there is no pipe error to read and the code falls through to the
                // default-security attempt.
                int err = h == null ? 0 : Marshal.GetLastWin32Error();
                // Both errors mean the name is already in use, so no second attempt is made.
                if (err == ERROR_ACCESS_DENIED || err == ERROR_PIPE_BUSY) { PipeTaken(full, err); return null; }
                h = CreateNamedPipeNoSa(full, openMode, pipeMode, 1, 0, PIPE_BUFFER, 0, IntPtr.Zero);
            }

            // Reached with either the secured handle or the default-security one; both carry the
            // same flags.
            if (h.IsInvalid)
            {
                int err = Marshal.GetLastWin32Error();
                if (err == ERROR_ACCESS_DENIED || err == ERROR_PIPE_BUSY) PipeTaken(full, err);
                else Emit("{\"t\":\"error\",\"error\":" + Json("cannot create " + full + " (Windows error " + err + ")") + "}");
                return null;
            }
            return h;
        }

        static void PipeTaken(string full, int e)
        {
            Emit("{\"t\":\"event\",\"event\":\"pipe-taken\",\"pipe\":" + Json(full) +
                 ",\"winError\":" + e + ",\"detail\":" +
                 Json("another program already owns this pipe: another Game Link is running") + "}");
        }

        /// <summary>Accept the game, forward the stream, wait for the next connection.</summary>
        static void PipeLoop(SafeFileHandle pipe)
        {
            // buf receives each ReadFile; acc holds unconsumed bytes between reads.
            byte[] buf = new byte[PIPE_BUFFER];
            // Consume always leaves fewer than FRAME_SIZE bytes, so a full read of PIPE_BUFFER
            // bytes always fits in the free space.
            byte[] acc = new byte[PIPE_BUFFER + FRAME_SIZE];
            while (true)
            {
                // A client that connected between creation and this call makes ConnectNamedPipe
                // report ERROR_PIPE_CONNECTED, which counts as success.
                bool ok = ConnectNamedPipe(pipe, IntPtr.Zero) ||
                          Marshal.GetLastWin32Error() == ERROR_PIPE_CONNECTED;
                if (!ok)
                {
                    Emit("{\"t\":\"error\",\"error\":" + Json("waiting for the game failed (Windows error " +
                         Marshal.GetLastWin32Error() + ")") + "}");
                    // A game that opened the pipe and closed it again before the call leaves it
                    // closing, and every later call fails the same way until it is disconnected.
                    DisconnectNamedPipe(pipe);
                    // The pause keeps a persistent failure from flooding the output.
                    Thread.Sleep(500);
                    continue;
                }
                connected = true;
                Interlocked.Increment(ref connects);
                Emit("{\"t\":\"event\",\"event\":\"game-connected\"}");

                // Leftover bytes and the bad-frame notice are reset per connection, so the notice
                // is emitted at most once per connection.
                int filled = 0;
                bool badSaid = false;
                while (true)
                {
                    uint read;
                    // A failed read, typically after the client closes, or a zero-byte read ends
                    // the session.
                    if (!ReadFile(pipe, buf, (uint)buf.Length, out read, IntPtr.Zero) || read == 0) break;
                    int i = 0;
                    while (i < (int)read)
                    {
                        // The copy is bounded by the free space in acc; Consume then compacts acc
                        // before the next chunk.
                        int n = Math.Min((int)read - i, acc.Length - filled);
                        Buffer.BlockCopy(buf, i, acc, filled, n);
                        filled += n;
                        i += n;
                        filled = Consume(acc, filled, ref badSaid);
                    }
                }
                connected = false;
                // Disconnecting returns the pipe to a state where ConnectNamedPipe can accept the
                // next client on the same handle.
                DisconnectNamedPipe(pipe);
                Emit("{\"t\":\"event\",\"event\":\"game-disconnected\"}");
            }
        }

        /// <summary>Forward every whole frame in acc; return how many bytes remain (a partial frame).</summary>
        static int Consume(byte[] acc, int filled, ref bool badSaid)
        {
            int p = 0;
            // Only whole frames are examined; a shorter tail waits for more data.
            while (filled - p >= FRAME_SIZE)
            {
                if (IsFrame(acc, p))
                {
                    Interlocked.Increment(ref frames);
                    Forward(acc, p);
                    p += FRAME_SIZE;
                }
                else
                {
                    Interlocked.Increment(ref badFrames);
                    if (!badSaid)
                    {
                        badSaid = true;
                        Emit("{\"t\":\"event\",\"event\":\"bad-frame\",\"detail\":" + Json(Describe(acc, p)) + "}");
                    }
                    // Resynchronise on the next magic.
                    int next = FindMagic(acc, p + 1, filled);
                    // With no magic ahead, the last three bytes are kept in case a magic is split
                    // across reads: filled 330, p 0 gives skip max(1, 327) = 327, leaving 3 bytes.
                    int skip = (next < 0 ? Math.Max(p + 1, filled - 3) : next) - p;
                    // Skipped bytes are counted separately from bad frames, since one bad frame
                    // may skip anywhere from 1 byte to nearly a whole buffer.
                    Interlocked.Add(ref skippedBytes, skip);
                    p += skip;
                }
            }
            if (p > 0)
            {
                // Compacting to the front keeps the next read's space contiguous; e.g. filled 400
                // with one valid frame at 0 leaves 72 bytes moved to index 0.
                Buffer.BlockCopy(acc, p, acc, 0, filled - p);
                filled -= p;
            }
            return filled;
        }

        static bool IsFrame(byte[] b, int p)
        {
            // Header is the four-byte magic, then version and size as little-endian 16-bit values.
            return b[p] == 'V' && b[p + 1] == 'N' && b[p + 2] == 'S' && b[p + 3] == 'G' &&
                   (b[p + 4] | (b[p + 5] << 8)) == FRAME_VERSION &&
                   (b[p + 6] | (b[p + 7] << 8)) == FRAME_SIZE;
        }

        static int FindMagic(byte[] b, int from, int filled)
        {
            // The bound i + 3 < filled ensures all four compared bytes are present.
            for (int i = from; i + 3 < filled; i++)
                if (b[i] == 'V' && b[i + 1] == 'N' && b[i + 2] == 'S' && b[i + 3] == 'G') return i;
            return -1;
        }

        static string Describe(byte[] b, int p)
        {
            // Tells a lost stream position apart from a compatible magic with a different version
            // or size.
            if (b[p] != 'V' || b[p + 1] != 'N' || b[p + 2] != 'S' || b[p + 3] != 'G')
                return "bytes that do not start with VNSG; skipping to the next frame";
            return string.Format(CultureInfo.InvariantCulture,
                "a VNSG frame of version {0}, {1} bytes; this Game Link reads version {2}, {3} bytes: " +
                "update the mod and the dashboard together",
                b[p + 4] | (b[p + 5] << 8), b[p + 6] | (b[p + 7] << 8), FRAME_VERSION, FRAME_SIZE);
        }

        static void Forward(byte[] acc, int pos)
        {
            // Each target gets its own datagram, so sent grows by the number of targets per frame.
            foreach (var t in targets)
            {
                try
                {
                    // The socket is non-blocking, so a send that would block throws and that frame
                    // is dropped for this target and counted as a UDP error.
                    udp.SendTo(acc, pos, FRAME_SIZE, SocketFlags.None, t);
                    Interlocked.Increment(ref sent);
                }
                catch (SocketException) { Interlocked.Increment(ref udpErrors); }
                catch (ObjectDisposedException) { Interlocked.Increment(ref udpErrors); }
            }
        }

        static void WatchParent()
        {
            try
            {
                // If the process is already gone, GetProcessById throws and the helper exits
                // straight away.
                var p = Process.GetProcessById(parentPid);
                p.WaitForExit();
                // Mono returns from WaitForExit at once for a process it did not start, so the
                // exit is polled as well.
                while (!p.HasExited) Thread.Sleep(200);
            }
            catch (Exception) { }
            // Any failure while waiting also ends here, so the helper never outlives a parent it
            // cannot watch.
            Emit("{\"t\":\"event\",\"event\":\"parent-gone\",\"pid\":" + parentPid + "}");
            Environment.Exit(0);
        }

        static void Emit(string line)
        {
            // The lock keeps lines from the main, pipe and watcher threads whole; write errors are
            // ignored so a closed stdout does not stop forwarding.
            lock (outLock)
            {
                try { Console.Out.WriteLine(line); Console.Out.Flush(); }
                catch (Exception) { }
            }
        }

        static string Json(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c < 0x20) sb.Append(string.Format(CultureInfo.InvariantCulture, "\\u{0:x4}", (int)c));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
