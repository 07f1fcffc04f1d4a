/*
 * Runs GameLink.exe under mono as a child process and checks it from outside: its JSON stdout
 * lines, its stderr, its exit code, the pipe it opens, and the UDP datagrams it sends. Link wraps
 * one process, queueing stdout lines as they arrive and bounding every wait, and Game() connects
 * to the pipe as a client. Each test starts a Link with a unique pipe name and waits for the
 * "listening" line before it connects. Frames are built by Frame, written through the pipe socket,
 * and read back on loopback UdpClient listeners whose ports are passed with --to.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace ValroNia.GameLink.Tests
{
    /// <summary>
    /// One GameLink.exe, started under mono as the README starts it. Its stdout lines are collected as
    /// they come, every wait is bounded, and Dispose ends the process.
    /// </summary>
    sealed class Link : IDisposable
    {
        /// <summary>
        /// First() throws when the test assembly carries no AssemblyMetadata entry with this key,
        /// so every test fails at type load.
        /// </summary>
        static readonly string Exe = typeof(Link).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "GameLinkExe").Value;

        public readonly Process Proc;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        readonly string pipe;

        public Link(params string[] args)
        {
            var psi = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Exe);
            foreach (var a in args) psi.ArgumentList.Add(a);
            int at = Array.IndexOf(args, "--pipe");
            pipe = at >= 0 ? args[at + 1] : null;
            Proc = Process.Start(psi);
            // The handler is attached before BeginOutputReadLine, so no line is lost. A null Data
            // marks the end of stdout, and CompleteAdding then lets consumers of the collection
            // finish.
            Proc.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); else lines.CompleteAdding(); };
            Proc.BeginOutputReadLine();
        }

        /// <summary>The next stdout line, or null when none comes in time.</summary>
        public string Next(int ms = 5000)
        {
            string line;
            return lines.TryTake(out line, ms) ? line : null;
        }

        /// <summary>Every line up to and including the first that holds text.</summary>
        public List<string> Until(string text, int ms = 5000)
        {
            var seen = new List<string>();
            var clock = Stopwatch.StartNew();
            // Loops until the newest line holds the text. An empty list forces at least one read.
            while (seen.Count == 0 || !seen[seen.Count - 1].Contains(text))
            {
                // The wait shrinks as time passes. With ms 5000 and 4800 ms gone, the next take
                // waits 200 ms. The clamp to 0 makes a late call return at once instead of passing
                // a negative timeout.
                string line = Next((int)Math.Max(0, ms - clock.ElapsedMilliseconds));
                // Assert.Fail throws, so a null line is never added, and the message shows
                // everything read so far.
                if (line == null) Assert.Fail("no line with " + text + " after: " + string.Join("\n", seen));
                seen.Add(line);
            }
            return seen;
        }

        public string WaitFor(string text) { return Until(text).Last(); }

        public int ExitCode()
        {
            Assert.True(Proc.WaitForExit(5000), "GameLink did not exit");
            // The timed wait alone can return before the redirected output is drained. The untimed
            // wait after it lets the output handler reach its null, which completes the collection
            // that Rest reads.
            Proc.WaitForExit();
            return Proc.ExitCode;
        }

        /// <summary>After the exit: the rest of stdout, and all of stderr.</summary>
        public List<string> Rest(out string err)
        {
            ExitCode();
            err = Proc.StandardError.ReadToEnd();
            // Ends because the collection was completed by the end of stdout, which ExitCode
            // waited for. Only lines not yet taken by Next are returned.
            return lines.GetConsumingEnumerable().ToList();
        }

        /// <summary>Opens the pipe as the game does, through the socket of stubs/kernel32.c.</summary>
        public Socket Game()
        {
            var game = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            // A Unix stream socket at an abstract address (leading NUL), named with the Windows
            // pipe prefix and this Link's pipe name. Without a --pipe argument, pipe is null and
            // the name ends at the prefix.
            game.Connect(new UnixDomainSocketEndPoint("\0\\\\.\\pipe\\" + pipe));
            return game;
        }

        public void Dispose()
        {
            // Kills only a process still running, then waits so the process is fully ended before
            // the next test reuses its pipe name.
            if (!Proc.HasExited) Proc.Kill();
            Proc.WaitForExit();
            Proc.Dispose();
        }
    }

    public class GameLinkTests
    {
        /// <summary>
        /// A fresh GUID per call keeps pipe names apart between tests and between Links in one
        /// test.
        /// </summary>
        static string NewPipe() { return "test" + Guid.NewGuid().ToString("N"); }

        static JsonElement Json(string line) { return JsonDocument.Parse(line).RootElement; }

        static byte[] Join(params byte[][] parts) { return parts.SelectMany(p => p).ToArray(); }

        /// <summary>A frame: VNSG, 16-bit version and size, then a counter in the payload.</summary>
        static byte[] Frame(int counter, int version = 1)
        {
            // Fixed at 328 bytes, the same value written into the size field at offset 6. Bytes 12
            // to 327 stay zero.
            var f = new byte[328];
            Encoding.ASCII.GetBytes("VNSG").CopyTo(f, 0);
            BitConverter.GetBytes((ushort)version).CopyTo(f, 4);
            BitConverter.GetBytes((ushort)328).CopyTo(f, 6);
            // The counter fills bytes 8 to 11, in the host's byte order, so each frame's bytes
            // differ and the order in which frames arrive can be checked.
            BitConverter.GetBytes(counter).CopyTo(f, 8);
            return f;
        }

        static UdpClient Listener()
        {
            // Port 0 lets the system pick a free loopback port, which To turns into a host:port
            // argument.
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // With the timeout set, Receive throws instead of hanging when a frame never arrives.
            udp.Client.ReceiveTimeout = 5000;
            return udp;
        }

        static string To(UdpClient udp) { return "127.0.0.1:" + ((IPEndPoint)udp.Client.LocalEndPoint).Port; }

        static byte[] Receive(UdpClient udp)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            return udp.Receive(ref from);
        }

        [Fact]
        public void VersionPrintsTheVersionAndExitsZero()
        {
            foreach (var flag in new[] { "--version", "-v" })
                using (var link = new Link(flag))
                {
                    string err;
                    // The version must be the only stdout line.
                    Assert.Equal(new[] { "1.0.0" }, link.Rest(out err));
                    Assert.Equal(0, link.ExitCode());
                }
        }

        [Fact]
        public void BadCommandLineGivesOneErrorLineTheUsageAndExitTwo()
        {
            // The expected start of the error, then the arguments.
            var cases = new[]
            {
                new[] { "unknown argument: --bogus", "--bogus", "x" },
                new[] { "missing a value after --to", "--to" },
                new[] { "bad pipe name: a/b", "--pipe", "a/b" },
                new[] { "bad pipe name: ", "--pipe", new string('a', 201) },
                new[] { "bad target (want host:port): 127.0.0.1", "--to", "127.0.0.1" },
                new[] { "bad target (want host:port): 127.0.0.1:65536", "--to", "127.0.0.1:65536" },
                new[] { "bad target (want host:port): ::1:4126", "--to", "::1:4126" },
                new[] { "bad parent pid: 0", "--parent", "0" },
                new[] { "bad status interval: -1", "--status-ms", "-1" },
                new[] { "bad status interval: 600001", "--status-ms", "600001" },
            };
            // c[0] is the expected error prefix and the rest are the arguments. For the
            // 201-character pipe name, only the prefix is checked.
            foreach (var c in cases)
                using (var link = new Link(c.Skip(1).ToArray()))
                {
                    string err;
                    // Single() requires exactly one stdout line, a JSON object with t "error". The
                    // usage text goes to stderr.
                    var line = Json(link.Rest(out err).Single());
                    Assert.Equal("error", line.GetProperty("t").GetString());
                    Assert.StartsWith(c[0], line.GetProperty("error").GetString());
                    Assert.StartsWith("usage: GameLink.exe", err);
                    Assert.Equal(2, link.ExitCode());
                }
        }

        [Fact]
        public void ListeningNamesThePipeTheTargetsAndThePid()
        {
            string pipe = NewPipe();
            using (var link = new Link("--pipe", pipe))
            {
                var e = Json(link.WaitFor("\"listening\""));
                Assert.Equal("1.0.0", e.GetProperty("version").GetString());
                Assert.Equal("\\\\.\\pipe\\" + pipe, e.GetProperty("pipe").GetString());
                // With no --to, the one default target is used.
                Assert.Equal(new[] { "127.0.0.1:4126" }, e.GetProperty("targets").EnumerateArray().Select(t => t.GetString()));
                // The reported pid must equal the mono process's own id.
                Assert.Equal(link.Proc.Id, e.GetProperty("pid").GetInt32());
            }
            // With --to, only the given targets; a name is resolved to its IPv4 address.
            using (var link = new Link("--pipe", NewPipe(), "--to", "127.0.0.1:5001", "--to", "localhost:5002"))
            {
                var e = Json(link.WaitFor("\"listening\""));
                Assert.Equal(new[] { "127.0.0.1:5001", "127.0.0.1:5002" }, e.GetProperty("targets").EnumerateArray().Select(t => t.GetString()));
            }
        }

        [Fact]
        public void ASecondLinkOnThePipeExitsThreeAndTheFirstRunsOn()
        {
            string pipe = NewPipe();
            using (var first = new Link("--pipe", pipe, "--status-ms", "0"))
            {
                first.WaitFor("\"listening\"");
                using (var second = new Link("--pipe", pipe))
                {
                    string err;
                    // The second Link prints only a pipe-taken event and exits 3. The first then
                    // still accepts a game connection.
                    var e = Json(second.Rest(out err).Single());
                    Assert.Equal("pipe-taken", e.GetProperty("event").GetString());
                    Assert.Equal(3, second.ExitCode());
                }
                using (first.Game()) first.WaitFor("game-connected");
            }
            // Once the owner has ended, the pipe can be created again.
            using (var third = new Link("--pipe", pipe, "--status-ms", "0")) third.WaitFor("\"listening\"");
        }

        [Fact]
        public void EachGameSessionStartsAfresh()
        {
            using (var udp = Listener())
            using (var link = new Link("--pipe", NewPipe(), "--to", To(udp), "--status-ms", "0"))
            {
                link.WaitFor("\"listening\"");
                byte[] a = Frame(1), b = Frame(2);
                using (var game = link.Game())
                {
                    link.WaitFor("game-connected");
                    // Only the first 100 of a's 328 bytes go out before this session ends.
                    game.Send(a, 0, 100, SocketFlags.None);
                    // A game that opens the pipe and closes it again before Game Link waits for it.
                    link.Game().Dispose();
                }
                link.WaitFor("game-disconnected");
                // The line right after the disconnect must name this Windows error.
                Assert.Contains("(Windows error 232)", link.Next());
                using (var game = link.Game())
                {
                    link.WaitFor("game-connected");
                    // Joined to the first game's 100 bytes, the rest of a would be a whole frame.
                    game.Send(Join(a.Skip(100).ToArray(), b));
                    Assert.Equal(b, Receive(udp));
                }
                link.WaitFor("game-disconnected");
            }
        }

        [Fact]
        public void FramesGoToEveryTargetInOrderHoweverTheyAreCut()
        {
            using (var one = Listener())
            using (var two = Listener())
            using (var link = new Link("--pipe", NewPipe(), "--to", To(one), "--to", To(two), "--status-ms", "0"))
            {
                link.WaitFor("\"listening\"");
                var frames = Enumerable.Range(0, 12).Select(i => Frame(i)).ToList();
                byte[] stream = Join(frames.ToArray());
                using (var game = link.Game())
                {
                    // Cuts inside the magic, the header and the payload, then several frames at once.
                    int at = 0;
                    // The stream is 12 × 328 = 3936 bytes. A cut at 1 splits the first magic, 5
                    // splits the version field, and 320 falls in frame 0's payload. At 330, 2
                    // bytes of frame 1's magic are sent; at 1000, 16 bytes into frame 3 (984 +
                    // 16). The last write carries several whole frames.
                    foreach (int cut in new[] { 1, 5, 320, 330, 1000, stream.Length })
                    {
                        game.Send(stream, at, cut - at, SocketFlags.None);
                        at = cut;
                        // The pause makes it likely that each write is read on its own, so the
                        // cuts are really seen.
                        Thread.Sleep(30);
                    }
                }
                foreach (var f in frames)
                {
                    // Each target must get every frame, in counter order.
                    Assert.Equal(f, Receive(one));
                    Assert.Equal(f, Receive(two));
                }
            }
        }

        [Fact]
        public void BadBytesAreSkippedToTheNextFrameAndReportedOnceAConnection()
        {
            using (var udp = Listener())
            using (var link = new Link("--pipe", NewPipe(), "--to", To(udp), "--status-ms", "200"))
            {
                link.WaitFor("\"listening\"");
                using (var game = link.Game())
                    game.Send(Join(Encoding.ASCII.GetBytes("0123456789"), Frame(1), Frame(2, 2), Frame(3)));
                Assert.Equal(Frame(1), Receive(udp));
                Assert.Equal(Frame(3), Receive(udp));
                using (var game = link.Game())
                    game.Send(Join(Frame(4, 2), Frame(5)));
                Assert.Equal(Frame(5), Receive(udp));

                // 10 bytes of junk and two frames of version 2 skipped, three bad frames in all.
                var seen = link.Until("\"skippedBytes\":666");
                Assert.Contains("\"badFrames\":3,", seen.Last());
                // Only two bad-frame detail lines appear: the first bad run of each connection,
                // the junk in one and Frame(4, 2) in the other. The second bad frame of the first
                // connection is counted but not detailed.
                var details = seen.Where(l => l.Contains("\"bad-frame\"")).Select(l => Json(l).GetProperty("detail").GetString()).ToList();
                Assert.Equal(2, details.Count);
                Assert.StartsWith("bytes that do not start with VNSG", details[0]);
                Assert.StartsWith("a VNSG frame of version 2, 328 bytes", details[1]);
            }
        }

        [Fact]
        public void AMagicCutAcrossWritesAfterLongJunkIsStillFound()
        {
            using (var udp = Listener())
            using (var link = new Link("--pipe", NewPipe(), "--to", To(udp), "--status-ms", "0"))
            {
                link.WaitFor("\"listening\"");
                byte[] f = Frame(1);
                using (var game = link.Game())
                {
                    // Junk with no magic is skipped but for its last 3 bytes, which here hold "VN".
                    game.Send(Join(new byte[400], f.Take(2).ToArray()));
                    Thread.Sleep(200);
                    game.Send(f.Skip(2).ToArray());
                }
                Assert.Equal(f, Receive(udp));
            }
        }

        [Fact]
        public void StatusLinesCountEachIntervalAndNoneComeWithZero()
        {
            using (var udp = Listener())
            using (var link = new Link("--pipe", NewPipe(), "--to", To(udp), "--status-ms", "200"))
            {
                link.WaitFor("\"listening\"");
                using (var game = link.Game())
                {
                    game.Send(Join(Frame(1), Frame(2)));
                    // The pattern fixes the field order and the counts for one connection with two
                    // good frames, and requires fps with exactly one decimal.
                    Assert.Matches("^\\{\"t\":\"status\",\"connected\":true,\"frames\":2,\"sent\":2,\"badFrames\":0," +
                        "\"skippedBytes\":0,\"udpErrors\":0,\"connects\":1,\"fps\":\\d+\\.\\d\\}$", link.WaitFor("\"frames\":2"));
                }
            }
            using (var link = new Link("--pipe", NewPipe(), "--status-ms", "0"))
            {
                link.WaitFor("\"listening\"");
                // With interval 0, nothing may follow "listening" for 1.5 s.
                Assert.Null(link.Next(1500));
            }
        }

        [Fact]
        public void TheLinkEndsWhenItsParentDoes()
        {
            using (var parent = Process.Start("sleep", "30"))
            using (var link = new Link("--pipe", NewPipe(), "--parent", parent.Id.ToString(), "--status-ms", "0"))
            {
                link.WaitFor("\"listening\"");
                Thread.Sleep(500);
                // Half a second with the parent alive shows the link does not exit early.
                Assert.False(link.Proc.HasExited, "GameLink left while its parent ran");
                parent.Kill();
                // The parent-gone event names the watched pid, and the exit is 0.
                Assert.Equal(parent.Id, Json(link.WaitFor("parent-gone")).GetProperty("pid").GetInt32());
                Assert.Equal(0, link.ExitCode());
            }
            // A parent that does not exist is gone at once.
            int gone;
            // The pid of a process that has already exited stands for a parent that is not
            // running.
            using (var p = Process.Start("true")) { p.WaitForExit(); gone = p.Id; }
            using (var link = new Link("--pipe", NewPipe(), "--parent", gone.ToString(), "--status-ms", "0"))
            {
                link.WaitFor("parent-gone");
                Assert.Equal(0, link.ExitCode());
            }
        }

        [Fact]
        public void AFailedSendCountsAndTheOtherTargetsStillGetTheFrame()
        {
            using (var udp = Listener())
            // Without SO_BROADCAST every send to the broadcast address fails at once.
            using (var link = new Link("--pipe", NewPipe(), "--to", "255.255.255.255:9", "--to", To(udp), "--status-ms", "200"))
            {
                link.WaitFor("\"listening\"");
                // Frame 1 goes to both targets. The broadcast send fails, and the listener still
                // receives the frame.
                using (var game = link.Game()) game.Send(Frame(1));
                Assert.Equal(Frame(1), Receive(udp));
                // Sent counts 1 and udpErrors 1 in the same status line.
                Assert.Contains("\"udpErrors\":1,", link.WaitFor("\"sent\":1,"));
            }
        }
    }
}
