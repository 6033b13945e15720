/*
 * Runs as a console process: Main reads the --alias=, --destination= and --port= arguments (the
 * port defaults to 53317), binds a listener on loopback, writes a ready line, and then handles one
 * stdin command per line until a shutdown command, a null parse or the end of input, skipping any
 * line that is not valid JSON. Every command and every accepted connection runs on its own
 * background thread. For that reason the peers and offers tables are touched only under gate, and
 * stdout lines are serialized by locking the writer. A send connects to the peer, offers file
 * names and sizes, and streams the raw bytes only after an accept. The receiving side holds each
 * offer in offers until an accept or reject command completes it. If the port is taken, the reason
 * goes to stderr and the process exits with code 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace OceanoDrop.Engine {
    /// <summary>
    /// Stands in for the transfer engine, a separate program that this repository does not hold.
    /// It speaks the program's --desktop-json protocol, one JSON object a line over stdin and
    /// stdout, and moves files between copies of itself over TCP on 127.0.0.1. It does only what
    /// the program sends and reads.
    /// </summary>
    internal static class Engine {
        private sealed class Peer {
            public string Alias;
            public IPEndPoint Endpoint;
        }

        private const int DefaultPort = 53317;
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private static readonly JavaScriptSerializer Json =
            new JavaScriptSerializer { MaxJsonLength = 1048576 };
        private static readonly string Id = Guid.NewGuid().ToString("N");
        private static readonly object gate = new object();
        private static readonly Dictionary<string, Peer> peers = new Dictionary<string, Peer>();
        private static readonly Dictionary<string, TaskCompletionSource<bool>> offers =
            new Dictionary<string, TaskCompletionSource<bool>>();
        private static readonly StreamWriter output =
            new StreamWriter(Console.OpenStandardOutput(), Utf8) { NewLine = "\n", AutoFlush = true };
        private static string alias = "";
        private static string destination = ".";
        private static int port = DefaultPort;

        private static int Main(string[] args) {
            foreach (var argument in args) {
                if (argument.StartsWith("--alias=")) alias = argument.Substring(8);
                if (argument.StartsWith("--destination=")) destination = argument.Substring(14);
                if (argument.StartsWith("--port=")) port = int.Parse(argument.Substring(7));
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            try {
                listener.Start();
            } catch (SocketException error) {
                using (var errors = new StreamWriter(Console.OpenStandardError(), Utf8)) {
                    errors.WriteLine("Não foi possível usar a porta " + port + ": " + error.Message);
                }
                return 1;
            }
            Background(() => {
                while (true) {
                    var client = listener.AcceptTcpClient();
                    Background(() => Serve(client));
                }
            });
            Write(new { type = "ready", addresses = new[] { Address(new IPEndPoint(IPAddress.Loopback, port)) } });

            var input = new StreamReader(Console.OpenStandardInput(), Utf8);
            string line;
            while ((line = input.ReadLine()) != null) {
                Dictionary<string, object> command;
                try {
                    command = Json.Deserialize<Dictionary<string, object>>(line);
                } catch (ArgumentException) {
                    continue;
                }
                if (command == null || Text(command, "type") == "shutdown") break;
                Handle(command);
            }
            return 0;
        }

        private static void Handle(Dictionary<string, object> command) {
            switch (Text(command, "type")) {
                case "probe":
                    var address = Text(command, "address");
                    Background(() => {
                        Uri uri;
                        IPAddress ip;
                        if (Uri.TryCreate("tcp://" + address, UriKind.Absolute, out uri) &&
                            IPAddress.TryParse(uri.DnsSafeHost, out ip) &&
                            Greet(new IPEndPoint(ip, uri.Port < 0 ? DefaultPort : uri.Port))) {
                            WriteDevices();
                        } else {
                            Error("probe", "Nenhum dispositivo respondeu em " + address + ".");
                        }
                    });
                    break;
                case "refresh":
                    Background(() => {
                        List<KeyValuePair<string, Peer>> known;
                        lock (gate) known = peers.ToList();
                        foreach (var peer in known) {
                            if (!Greet(peer.Value.Endpoint)) {
                                lock (gate) peers.Remove(peer.Key);
                            }
                        }
                        WriteDevices();
                    });
                    break;
                case "send":
                    Offer(command);
                    break;
                case "accept":
                case "reject":
                    TaskCompletionSource<bool> answer;
                    lock (gate) {
                        if (offers.TryGetValue(Text(command, "id"), out answer)) offers.Remove(Text(command, "id"));
                    }
                    if (answer == null) Error("answer", "Este pedido de transferência não existe mais.");
                    else answer.SetResult(Text(command, "type") == "accept");
                    break;
            }
        }

        /// <summary>
        /// Says hello to the engine at endpoint and remembers its answer. False when nothing
        /// answers there.
        /// </summary>
        private static bool Greet(IPEndPoint endpoint) {
            try {
                using (var client = new TcpClient()) {
                    client.ReceiveTimeout = 5000;
                    client.Connect(endpoint);
                    var stream = client.GetStream();
                    Send(stream, Hello());
                    Remember(Read(stream), endpoint.Address);
                    return true;
                }
            } catch (Exception error) when (error is IOException || error is SocketException || error is ArgumentException) {
                return false;
            }
        }

        private static object Hello() {
            return new { type = "hello", id = Id, alias, port };
        }

        private static void Remember(Dictionary<string, object> hello, IPAddress ip) {
            lock (gate) {
                peers[Text(hello, "id")] = new Peer {
                    Alias = Text(hello, "alias"),
                    Endpoint = new IPEndPoint(ip, Convert.ToInt32(hello["port"]))
                };
            }
        }

        private static void WriteDevices() {
            lock (gate) {
                Write(new {
                    type = "devices",
                    devices = peers.Select(peer => new { id = peer.Key, alias = peer.Value.Alias, address = Address(peer.Value.Endpoint) }).ToArray()
                });
            }
        }

        /// <summary>
        /// The IP alone on the default port, else IP:port.
        /// </summary>
        private static string Address(IPEndPoint endpoint) {
            return endpoint.Port == DefaultPort ? endpoint.Address.ToString() : endpoint.ToString();
        }

        /// <summary>
        /// Checks the device and every file, then offers the files' names and sizes to that
        /// engine, and sends their bytes once it accepts.
        /// </summary>
        private static void Offer(Dictionary<string, object> command) {
            Peer peer;
            lock (gate) peers.TryGetValue(Text(command, "device"), out peer);
            if (peer == null) {
                Error("send", "O dispositivo escolhido não está disponível.");
                return;
            }

            var files = new List<FileInfo>();
            foreach (var path in (command.ContainsKey("paths") ? command["paths"] as IEnumerable : null) ?? new object[0]) {
                try {
                    var file = new FileInfo(path as string);
                    File.OpenRead(file.FullName).Dispose();
                    files.Add(file);
                } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is ArgumentException || error is NotSupportedException) {
                    Error("send", "Não foi possível ler " + path + ".");
                    return;
                }
            }

            Background(() => {
                try {
                    using (var client = new TcpClient()) {
                        client.Connect(peer.Endpoint);
                        var stream = client.GetStream();
                        Send(stream, new { type = "offer", alias, files = files.Select(file => new { name = file.Name, size = file.Length }).ToArray() });
                        Transfer("send", "pending", "Aguardando a confirmação de " + peer.Alias + "…");
                        if (Text(Read(stream), "type") != "accept") {
                            Transfer("send", "declined", peer.Alias + " recusou os arquivos.");
                            return;
                        }
                        long total = files.Sum(file => file.Length), sent = 0;
                        foreach (var file in files) {
                            using (var source = file.OpenRead()) {
                                Copy(source, stream, file.Length, count => Transfer("send", "active", "Enviando para " + peer.Alias + "…", sent += count, total));
                            }
                        }
                        Read(stream);
                        Transfer("send", "completed", "Arquivos enviados para " + peer.Alias + ".");
                    }
                } catch (Exception error) when (error is IOException || error is SocketException || error is ArgumentException) {
                    Transfer("send", "failed", "A conexão com " + peer.Alias + " foi interrompida.");
                }
            });
        }

        /// <summary>
        /// Runs for each connection from another engine: a hello, or an offer that waits for the
        /// user's answer and then receives the files into the destination folder.
        /// </summary>
        private static void Serve(TcpClient client) {
            using (client) {
                Dictionary<string, object> message;
                var stream = client.GetStream();
                try {
                    message = Read(stream);
                    if (Text(message, "type") == "hello") {
                        Remember(message, ((IPEndPoint)client.Client.RemoteEndPoint).Address);
                        Send(stream, Hello());
                        WriteDevices();
                        return;
                    }
                } catch (Exception error) when (error is IOException || error is ArgumentException) {
                    return;
                }
                if (Text(message, "type") != "offer") return;

                var sender = Text(message, "alias");
                var offer = Guid.NewGuid().ToString("N");
                var answer = new TaskCompletionSource<bool>();
                lock (gate) offers[offer] = answer;
                var files = List(message, "files").Select(file => new { name = Text(file, "name"), size = Convert.ToInt64(file["size"]) }).ToArray();
                Write(new { type = "incoming", id = offer, alias = sender, files });
                try {
                    var accepted = answer.Task.Result;
                    Send(stream, new { type = accepted ? "accept" : "reject" });
                    if (!accepted) {
                        Transfer("receive", "declined", "Arquivos de " + sender + " recusados.");
                        return;
                    }
                    Directory.CreateDirectory(destination);
                    long total = files.Sum(file => file.size), received = 0;
                    foreach (var file in files) {
                        using (var target = File.Create(Path.Combine(destination, Path.GetFileName(file.name)))) {
                            Copy(stream, target, file.size, count => Transfer("receive", "active", "Recebendo de " + sender + "…", received += count, total));
                        }
                    }
                    Send(stream, new { type = "done" });
                    Transfer("receive", "completed", "Arquivos de " + sender + " salvos em " + destination + ".");
                } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) {
                    Transfer("receive", "failed", "A conexão com " + sender + " foi interrompida.");
                }
            }
        }

        /// <summary>
        /// Copies exactly count bytes, reporting each piece. A source that ends first throws.
        /// </summary>
        private static void Copy(Stream source, Stream target, long count, Action<long> progress) {
            var buffer = new byte[81920];
            while (count > 0) {
                var read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                if (read == 0) throw new EndOfStreamException();
                target.Write(buffer, 0, read);
                count -= read;
                progress(read);
            }
        }

        /// <summary>
        /// Between engines each message is a JSON object in a length-prefixed string; file bytes
        /// follow it raw. BinaryReader reads no further than the string.
        /// </summary>
        private static void Send(Stream stream, object message) {
            new BinaryWriter(stream, Utf8, true).Write(Json.Serialize(message));
        }

        private static Dictionary<string, object> Read(Stream stream) {
            using (var reader = new BinaryReader(stream, Utf8, true)) {
                return Json.Deserialize<Dictionary<string, object>>(reader.ReadString());
            }
        }

        private static void Transfer(string direction, string state, string message, long bytes = 0, long total = 0) {
            Write(new { type = "transfer", direction, state, message, bytes, total });
        }

        private static void Error(string operation, string message) {
            Write(new { type = "error", operation, message });
        }

        private static void Write(object message) {
            lock (output) output.WriteLine(Json.Serialize(message));
        }

        private static void Background(Action work) {
            new Thread(() => work()) { IsBackground = true }.Start();
        }

        private static string Text(Dictionary<string, object> value, string key) {
            object item;
            return value.TryGetValue(key, out item) ? item as string ?? "" : "";
        }

        private static IEnumerable<Dictionary<string, object>> List(Dictionary<string, object> value, string key) {
            object item;
            var list = value.TryGetValue(key, out item) ? item as IEnumerable : null;
            return list == null ? Enumerable.Empty<Dictionary<string, object>>() : list.OfType<Dictionary<string, object>>();
        }
    }
}
