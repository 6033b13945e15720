/*
 * Starts real engine processes from the engine folder beside the test binaries and checks the
 * protocol end to end: pairing by probe, an accepted transfer whose bytes arrive intact, a
 * rejected one that writes nothing, a port already in use, and a plain Dispose. Each Running owns
 * one process and queues its messages, and Next consumes them in arrival order, so every test
 * waits for events in the order the engines emit them. The transfer tests call Pair first, because
 * the send command needs the device id that Pair returns.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using OceanoDrop.Desktop;
using Xunit;

namespace OceanoDrop.Tests {
    /// <summary>
    /// Two engines on free loopback ports, driven through EngineClient as DesktopWindow drives it.
    /// </summary>
    public class EngineTests {
        /// <summary>
        /// Owns one engine process. Messages and stop reasons are raised on other threads, so they
        /// go into blocking queues that the test thread can wait on with a timeout. Folder is
        /// unique per instance, so two engines in one test never share files, and Dispose removes
        /// everything received.
        /// </summary>
        sealed class Running : IDisposable {
            static readonly string EnginePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "engine", "oceanodrop-cli.exe");
            public readonly EngineClient Client = new EngineClient();
            public readonly BlockingCollection<Dictionary<string, object>> Messages = new BlockingCollection<Dictionary<string, object>>();
            public readonly BlockingCollection<string> Stops = new BlockingCollection<string>();
            public readonly string Folder = Path.Combine(Path.GetTempPath(), "oceanodrop-" + Guid.NewGuid().ToString("N"));
            public readonly string Destination;
            public readonly int Port;

            public Running(string alias, int port) {
                Port = port;
                Destination = Path.Combine(Folder, "Recebidos");
                // Environment variables are process-wide, so each new Running replaces the value
                // set by the previous one before its own Start.
                Environment.SetEnvironmentVariable("OCEANODROP_DESKTOP_CONFIG", Path.Combine(Folder, "config"));
                // Subscribing before Start ensures that neither the ready message nor an early
                // stop is raised with no handler attached.
                Client.Message += Messages.Add;
                Client.Stopped += Stops.Add;
                Client.Start(EnginePath, alias, Destination, port);
            }

            /// <summary>
            /// The next message of that type, and of that state when one is given.
            /// </summary>
            public Dictionary<string, object> Next(string type, string state = null) {
                Dictionary<string, object> message;
                // Each message that does not match is taken and thrown away, so a later Next can
                // never see it. Callers must therefore ask for events in the order they arrive,
                // for example ready before devices. The wait gives up after 20 seconds without a
                // new message.
                while (Messages.TryTake(out message, 20000)) {
                    if ((string)message["type"] == type && (state == null || (string)message["state"] == state)) return message;
                }
                throw new TimeoutException("Sem mensagem " + type + " " + state);
            }

            public void Dispose() {
                Client.Dispose();
                if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            }
        }

        /// <summary>
        /// Binding to port 0 lets the system choose an unused port; the listener is stopped at once
        /// so the engine can bind that port itself.
        /// </summary>
        static int FreePort() {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The sender probes the receiver, and both come to know each other. Returns the
        /// receiver's device id as the sender sees it.
        /// </summary>
        static string Pair(Running sender, Running receiver) {
            sender.Next("ready");
            receiver.Next("ready");
            sender.Client.Send(new { type = "probe", address = "127.0.0.1:" + receiver.Port });
            // Single fails if the sender lists anything but the receiver, so this also shows the
            // engine lists no device of its own.
            Dictionary<string, object> device = Devices(sender).Single();
            Assert.Equal("Mesa", device["alias"]);
            Assert.Equal("127.0.0.1:" + receiver.Port, device["address"]);
            Assert.Equal("Notebook", Devices(receiver).Single()["alias"]);
            return (string)device["id"];
        }

        static IEnumerable<Dictionary<string, object>> Devices(Running engine) {
            // The cast assumes every entry of the devices array arrives as a Dictionary<string,
            // object>, and it throws if one does not.
            return ((IEnumerable)engine.Next("devices")["devices"]).Cast<Dictionary<string, object>>();
        }

        static string[] Files(Running sender) {
            Directory.CreateDirectory(sender.Folder);
            string first = Path.Combine(sender.Folder, "foto.jpg"), second = Path.Combine(sender.Folder, "notas.txt");
            // At 300000 bytes the file spans four reads of the engine's 81920-byte buffer (3 ×
            // 81920 = 245760, plus 54240), and the varying i * 7 pattern makes a misplaced or
            // repeated chunk show up in the byte comparison.
            File.WriteAllBytes(first, Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray());
            // A small file with non-ASCII text, sent right after the large one, so the receiver
            // must split the raw stream exactly at the declared sizes.
            File.WriteAllText(second, "Olá, mesa!");
            return new[] { first, second };
        }

        [Fact]
        public void ProbeSendAndAcceptStoresTheFiles() {
            using (Running sender = new Running("Notebook", FreePort()))
            using (Running receiver = new Running("Mesa", FreePort())) {
                string device = Pair(sender, receiver);
                string[] paths = Files(sender);
                sender.Client.Send(new { type = "send", device, paths });
                // Pending is written only after the offer has gone out, so the receiver's incoming
                // message can be awaited safely next.
                sender.Next("transfer", "pending");
                Dictionary<string, object> offer = receiver.Next("incoming");
                Assert.Equal("Notebook", offer["alias"]);
                // The id is the key under which the receiving engine holds the offer, and
                // answering it unblocks that engine's connection.
                receiver.Client.Send(new { type = "accept", id = offer["id"] });
                // The sender reports completed only after it reads the receiver's done reply,
                // which comes once every file has been written.
                Assert.Equal("send", sender.Next("transfer", "completed")["direction"]);
                Assert.Equal("receive", receiver.Next("transfer", "completed")["direction"]);
                foreach (string path in paths) {
                    // Files are found by name alone, because the receiver stores each one under
                    // its file name in Destination.
                    Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(receiver.Destination, Path.GetFileName(path))));
                }
            }
        }

        [Fact]
        public void RejectedOfferIsDeclinedOnBothSidesAndWritesNothing() {
            using (Running sender = new Running("Notebook", FreePort()))
            using (Running receiver = new Running("Mesa", FreePort())) {
                // Anonymous-object members are evaluated left to right, so Pair runs, and its
                // ready and devices messages are consumed, before Files writes the sources.
                sender.Client.Send(new { type = "send", device = Pair(sender, receiver), paths = Files(sender) });
                receiver.Client.Send(new { type = "reject", id = receiver.Next("incoming")["id"] });
                sender.Next("transfer", "declined");
                receiver.Next("transfer", "declined");
                // The receiver creates Destination only after an accept, so a reject must leave no
                // folder at all.
                Assert.False(Directory.Exists(receiver.Destination));
            }
        }

        [Fact]
        public void EngineOnATakenPortStopsWithItsOwnReason() {
            // Holding a listener on a system-chosen port keeps that port busy for the whole test,
            // so the engine's own Start fails on it.
            TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            try {
                int port = ((IPEndPoint)taken.LocalEndpoint).Port;
                using (Running engine = new Running("Mesa", port)) {
                    string reason;
                    Assert.True(engine.Stops.TryTake(out reason, 20000));
                    // The reason is the text the engine writes to stderr before it exits with code
                    // 1.
                    Assert.StartsWith("Não foi possível usar a porta " + port, reason);
                }
            } finally {
                taken.Stop();
            }
        }

        [Fact]
        public void DisposeEndsTheEngineWithoutStopped() {
            int port = FreePort();
            // The using block is left out on purpose, so Dispose can be called at a chosen point
            // and followed by the checks below.
            Running engine = new Running("Mesa", port);
            engine.Next("ready");
            engine.Dispose();
            // Binding the same port again only succeeds once the engine's listener is gone, which
            // shows that Dispose ended the process.
            TcpListener again = new TcpListener(IPAddress.Loopback, port);
            again.Start();
            again.Stop();
            string reason;
            // A stop that was asked for through Dispose must raise no Stopped event, so nothing
            // should arrive within one second.
            Assert.False(engine.Stops.TryTake(out reason, 1000));
        }
    }
}
