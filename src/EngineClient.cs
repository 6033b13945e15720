/*
 * Runs the external transfer engine as a child process and talks to it in newline-delimited JSON.
 * Send writes one serialized object per line to its standard input, and each line of standard
 * output that decodes to an object with a string "type" is raised through Message. Standard error
 * lines and undecodable output are kept as the session's last error, which becomes the text of
 * Stopped when the process exits. One session runs at a time, and all shared state is changed
 * under a single lock. Callbacks compare their Session against the current one, so a disposed or
 * replaced process can no longer raise events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace OceanoDrop.Desktop {
    public sealed class EngineClient : IDisposable {
        /// <summary>
        /// State of one engine process; callbacks capture this object so they can tell whether
        /// their process is still the current one.
        /// </summary>
        private sealed class Session {
            public readonly Process Child;
            public StreamWriter Input;
            public string LastError;
            public readonly JavaScriptSerializer Decoder =
                new JavaScriptSerializer { MaxJsonLength = MaximumMessageLength };

            public Session(Process child) {
                Child = child;
            }
        }

        /// <summary>
        /// UTF-8 without a byte order mark, so the input writer emits no preamble before the first
        /// JSON line.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        /// <summary>
        /// Limit in characters for one JSON message, applied both to the serializers and to each
        /// received line before decoding.
        /// </summary>
        private const int MaximumMessageLength = 1048576;
        private readonly object gate = new object();

        private readonly JavaScriptSerializer encoder =
            new JavaScriptSerializer { MaxJsonLength = MaximumMessageLength };

        private Session session;
        private bool disposed;

        public event Action<Dictionary<string, object>> Message;
        public event Action<string> Stopped;

        /// <summary>
        /// Validates before taking the lock: the alias must be non-blank, a given port must lie in
        /// 1 to 65535, and the engine path, resolved against the current directory, must point at
        /// an existing file. A null port omits --port and leaves the choice to the engine.
        /// </summary>
        public void Start(
            string path,
            string alias,
            string destination,
            int? port
        ) {
            if (string.IsNullOrWhiteSpace(alias)) {
                throw new ArgumentException(
                    "Informe o nome deste dispositivo.",
                    "alias"
                );
            }

            if (port.HasValue && (port.Value < 1 || port.Value > 65535)) {
                throw new ArgumentOutOfRangeException("port");
            }

            var fullPath = Path.GetFullPath(path);
            if (!File.Exists(fullPath)) {
                throw new FileNotFoundException(
                    "O motor de transferência precisa estar na pasta do OceanoDrop.",
                    fullPath
                );
            }

            // Alias and destination are quoted as whole "--name=value" arguments; for alias My PC
            // this gives "--alias=My PC". The destination is made absolute because the engine's
            // working directory becomes its own folder.
            var arguments =
                "--desktop-json " +
                QuoteArgument("--alias=" + alias) + " " +
                QuoteArgument("--destination=" +
                    Path.GetFullPath(destination));

            if (port.HasValue) {
                arguments +=
                    " --port=" +
                    port.Value.ToString(CultureInfo.InvariantCulture);
            }

            var start = new ProcessStartInfo(fullPath, arguments) {
                WorkingDirectory = Path.GetDirectoryName(fullPath),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Utf8,
                StandardErrorEncoding = Utf8
            };

            // Points the engine's configuration lookup at the desktop configuration folder.
            start.EnvironmentVariables["XDG_CONFIG_HOME"] =
                Path.GetFullPath(ConfigurationFolder());

            // Checked inside the lock so two concurrent Start calls cannot both create a session.
            lock (gate) {
                if (disposed) {
                    throw new ObjectDisposedException("EngineClient");
                }

                if (session != null) {
                    throw new InvalidOperationException(
                        "O motor de transferência já está aberto."
                    );
                }

                var current = new Session(new Process { StartInfo = start });
                // Tracks whether the process exists, so the failure path only stops a process that
                // was really started.
                var started = false;
                try {
                    started = current.Child.Start();
                    if (!started) {
                        throw new InvalidOperationException(
                            "O motor de transferência não abriu."
                        );
                    }

                    // AutoFlush makes each WriteLine reach the engine at once, and lines end in
                    // "\n" rather than the Windows line ending.
                    current.Input = new StreamWriter(
                        current.Child.StandardInput.BaseStream,
                        Utf8
                    ) {
                        NewLine = "\n",
                        AutoFlush = true
                    };
                    current.Child.OutputDataReceived +=
                        (sender, args) => Receive(current, args.Data);
                    current.Child.ErrorDataReceived +=
                        (sender, args) => RememberError(current, args.Data);

                    // The session is published before reading begins, so the first output lines
                    // already pass the current-session check in Receive.
                    session = current;
                    current.Child.BeginOutputReadLine();
                    current.Child.BeginErrorReadLine();
                    // Waits for the process to exit on a thread-pool thread and then raises
                    // Stopped.
                    Task.Run(() => Monitor(current));
                } catch {
                    session = null;
                    if (started) {
                        StopProcess(current.Child);
                    }
                    current.Child.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// OCEANODROP_DESKTOP_CONFIG when set, else LocalApplicationData\OceanoDrop\Desktop. The
        /// program keeps its settings there too.
        /// </summary>
        internal static string ConfigurationFolder() {
            var configuration =
                Environment.GetEnvironmentVariable("OCEANODROP_DESKTOP_CONFIG");
            if (string.IsNullOrWhiteSpace(configuration)) {
                configuration = Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    "OceanoDrop",
                    "Desktop"
                );
            }
            return configuration;
        }

        /// <summary>
        /// Serialization and the write happen under the lock, so lines from concurrent callers
        /// never interleave. Throws when no session is running: before Start, after the engine
        /// stopped, or after Dispose.
        /// </summary>
        public void Send(object command) {
            if (command == null) {
                throw new ArgumentNullException("command");
            }

            lock (gate) {
                if (session == null) {
                    throw new InvalidOperationException(
                        "O motor de transferência está desconectado."
                    );
                }

                session.Input.WriteLine(encoder.Serialize(command));
            }
        }

        /// <summary>
        /// Only the first call acts. Clearing session here makes Monitor see a replaced session and
        /// skip Stopped, and late output is dropped.
        /// </summary>
        public void Dispose() {
            Session current;
            lock (gate) {
                if (disposed) {
                    return;
                }

                disposed = true;
                current = session;
                session = null;
                if (current == null) {
                    return;
                }

                try {
                    // Asks the engine to shut down; a pipe that is already closed is ignored.
                    current.Input.WriteLine("{\"type\":\"shutdown\"}");
                } catch (IOException) {
                } catch (ObjectDisposedException) {
                }
            }

            // Outside the lock, because it can block for up to 600 ms.
            StopProcess(current.Child);
        }

        /// <summary>
        /// Runs on the thread that reads the process output, so Message handlers are called there
        /// too.
        /// </summary>
        private void Receive(Session current, string line) {
            if (string.IsNullOrWhiteSpace(line)) {
                return;
            }

            Dictionary<string, object> decoded = null;
            try {
                // Lines longer than the limit are not decoded and, like malformed JSON, end up as
                // the last error.
                if (line.Length <= MaximumMessageLength) {
                    decoded = current.Decoder.Deserialize<Dictionary<string, object>>(line);
                }
            } catch (ArgumentException) {
            } catch (InvalidOperationException) {
            }

            object type;
            if (decoded == null ||
                !decoded.TryGetValue("type", out type) ||
                !(type is string)) {
                RememberError(
                    current,
                    "O motor retornou uma mensagem em formato inesperado."
                );
                return;
            }

            Action<Dictionary<string, object>> handler;
            // The handler is read under the lock but called outside it, so a subscriber cannot
            // block Send or Dispose; output from a stale session is discarded.
            lock (gate) {
                if (!ReferenceEquals(session, current)) {
                    return;
                }
                handler = Message;
            }
            if (handler != null) {
                handler(decoded);
            }
        }

        /// <summary>
        /// Keeps only the latest non-blank line, cut to 300 characters, and only for the current
        /// session.
        /// </summary>
        private void RememberError(Session current, string line) {
            if (string.IsNullOrWhiteSpace(line)) {
                return;
            }

            lock (gate) {
                if (ReferenceEquals(session, current)) {
                    current.LastError = line.Length > 300
                        ? line.Substring(0, 300)
                        : line;
                }
            }
        }

        /// <summary>
        /// An InvalidOperationException while waiting leaves the exit code null. The last error is
        /// read even for a stale session, but only the current session clears itself and raises
        /// Stopped.
        /// </summary>
        private void Monitor(Session current) {
            int? exitCode = null;
            try {
                current.Child.WaitForExit();
                exitCode = current.Child.ExitCode;
            } catch (InvalidOperationException) {
            }

            Action<string> handler = null;
            string reason;
            lock (gate) {
                reason = current.LastError;
                if (ReferenceEquals(session, current)) {
                    session = null;
                    handler = Stopped;
                }
            }

            try {
                current.Input.Dispose();
            } catch (IOException) {
            }
            current.Child.Dispose();

            if (handler != null) {
                // Without a recorded error, a non-zero exit code selects the first text, while
                // exit code 0 or an unknown code selects the second.
                var fallback = exitCode.HasValue && exitCode.Value != 0
                    ? "O motor de transferência parou."
                    : "O motor de transferência foi encerrado.";
                handler(string.IsNullOrWhiteSpace(reason) ? fallback : reason);
            }
        }

        /// <summary>
        /// Gives the process 600 ms to exit on its own before killing it; errors from a process
        /// that already exited or cannot be accessed are ignored.
        /// </summary>
        private static void StopProcess(Process child) {
            try {
                if (!child.WaitForExit(600)) {
                    child.Kill();
                }
            } catch (InvalidOperationException) {
            } catch (Win32Exception) {
            }
        }

        /// <summary>
        /// Quotes one argument for the Windows command-line parsing rules. Backslashes are literal
        /// except before a quote, so a run of n backslashes before a quote becomes 2n+1 and escapes
        /// it, and a trailing run is doubled ahead of the closing quote. For a\"b the result is
        /// "a\\\"b", and C:\dir\ becomes "C:\dir\\". NUL characters are rejected because a command
        /// line cannot carry them.
        /// </summary>
        internal static string QuoteArgument(string value) {
            if (value.IndexOf('\0') >= 0) {
                throw new ArgumentException(
                    "O argumento contém um caractere inválido.",
                    "value"
                );
            }

            var builder = new StringBuilder("\"");
            var pendingBackslashes = 0;
            foreach (var character in value) {
                if (character == '\\') {
                    pendingBackslashes += 1;
                    continue;
                }

                builder.Append(
                    '\\',
                    character == '"' ? pendingBackslashes * 2 + 1 : pendingBackslashes
                );
                builder.Append(character);
                pendingBackslashes = 0;
            }
            builder.Append('\\', pendingBackslashes * 2);
            return builder.Append('"').ToString();
        }
    }
}
