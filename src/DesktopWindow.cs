/*
 * Runs a WPF window that sends files to and receives files from devices on the local network
 * through an EngineClient, sending it anonymous-object commands and reading dictionary messages
 * back. The constructor loads preferences from settings.json, binds four observable lists to named
 * list boxes and wires named buttons, the drop zone and theme resources; the engine itself starts
 * only when Start is called. Engine events are marshalled to the UI thread by OnUi and routed by
 * HandleMessage into the device list, the incoming offer and transfer progress. The shared flags
 * ready, connecting, transferring and answering, together with offerId, decide which commands may
 * be sent, and UpdateActions turns them into button states. Preferences are validated on load and
 * replaced on disk through a temporary file.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace OceanoDrop.Desktop {
    /// <summary>
    /// Owns the engine client's lifetime: Dispose marks the window closed and then stops the
    /// engine, which disposes the current client.
    /// </summary>
    internal sealed class DesktopWindow : IDisposable {
        /// <summary>
        /// Serialized as-is to settings.json; LoadPreferences accepts a stored instance only when
        /// Alias is non-blank, at most 48 characters without control characters, and Folder is a
        /// non-blank rooted path.
        /// </summary>
        public sealed class Preferences {
            public string Alias { get; set; }
            public string Folder { get; set; }
            public bool Dark { get; set; }
            public string GuideLanguage { get; set; }
        }

        /// <summary>
        /// Shared shape for all four lists: queue rows use the full file path as Id, device rows
        /// the engine's device id with alias and address, incoming rows have no Id, and activity
        /// rows carry only Name and Detail.
        /// </summary>
        internal sealed class Row {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Detail { get; set; }
        }

        readonly Window window;
        readonly string enginePath;
        readonly string settingsPath;
        /// <summary>
        /// Files waiting to be sent; each Id is both the duplicate key in AddFiles and an entry in
        /// the paths array of the send command.
        /// </summary>
        readonly ObservableCollection<Row> queue = new ObservableCollection<Row>();
        readonly ObservableCollection<Row> devices = new ObservableCollection<Row>();
        readonly ObservableCollection<Row> inbox = new ObservableCollection<Row>();
        readonly ObservableCollection<Row> activity = new ObservableCollection<Row>();
        readonly string[] pages = { "Send", "Receive", "Activity", "Guide", "Settings" };
        /// <summary>
        /// LoadPreferences also compares the settings file's byte length against this limit before
        /// reading it.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16 * 1000 };
        /// <summary>
        /// Passed to EngineClient.Start on every restart; null leaves the choice to the engine.
        /// </summary>
        readonly int? port;
        Preferences settings;
        EngineClient engine;
        /// <summary>
        /// offerId is set while an incoming offer is shown and blocks sending and applying
        /// settings; pendingAddress holds a probed address until a matching device appears;
        /// selectedFolder is the folder picked but not yet applied.
        /// </summary>
        string offerId, pendingAddress, selectedFolder;
        /// <summary>
        /// ready means the engine reported ready and commands may be sent; closed makes queued UI
        /// callbacks do nothing after Dispose.
        /// </summary>
        bool ready, transferring, answering, connecting, closed;

        public DesktopWindow(Window window, string enginePath, string settingsDirectory, int? port = null, Action<string> copyCommand = null) {
            this.window = window;
            this.enginePath = enginePath;
            this.port = port;
            settingsPath = Path.Combine(settingsDirectory, "settings.json");
            settings = LoadPreferences();
            selectedFolder = settings.Folder;
            // The guide receives the stored language and persists changes through
            // SaveGuideLanguage, which rewrites the whole preferences file.
            new CommandGuide(window, settings.GuideLanguage, SaveGuideLanguage, copyCommand);
            Find<ListBox>("QueueItems").ItemsSource = queue;
            Find<ListBox>("DeviceItems").ItemsSource = devices;
            Find<ListBox>("IncomingItems").ItemsSource = inbox;
            Find<ListBox>("ActivityItems").ItemsSource = activity;
            // Send availability depends on a selected device, so a selection change re-evaluates
            // every button.
            Find<ListBox>("DeviceItems").SelectionChanged += delegate { UpdateActions(); };
            foreach (string page in pages) {
                // Each delegate captures its own page, because foreach variables are fresh per
                // iteration in C# 5 and later.
                OnClick("Nav" + page, delegate { Navigate(page); });
            }
            OnClick("AddFilesButton", ChooseFiles);
            OnClick("ClearFilesButton", delegate { queue.Clear(); UpdateActions(); });
            // Before the engine is ready, this button (re)starts it instead of asking for a
            // refresh.
            OnClick("RefreshButton", delegate { if (ready) Send(new { type = "refresh" }); else Start(); });
            OnClick("ProbeButton", Probe);
            OnClick("SendButton", StartSend);
            OnClick("AcceptButton", delegate { Answer(true); });
            OnClick("RejectButton", delegate { Answer(false); });
            OnClick("OpenFolderButton", OpenFolder);
            OnClick("PickFolderButton", ChooseFolder);
            OnClick("ApplySettingsButton", ApplySettings);
            OnClick("ThemeButton", ToggleTheme);
            OnClick("MinimizeButton", delegate { window.WindowState = WindowState.Minimized; });
            OnClick("MaximizeButton", delegate { window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; });
            OnClick("CloseButton", window.Close);

            Border drop = Find<Border>("DropZone");
            drop.AllowDrop = true;
            drop.DragOver += delegate(object sender, DragEventArgs args) {
                // Only file drops are accepted; the Tag value lets the zone's style show the hover
                // state and is cleared again on leave and on drop.
                args.Effects = args.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
                drop.Tag = args.Effects == DragDropEffects.Copy ? "DragOver" : null;
                args.Handled = true;
            };
            drop.DragLeave += delegate { drop.Tag = null; };
            drop.Drop += delegate(object sender, DragEventArgs args) {
                drop.Tag = null;
                string[] paths = args.Data.GetData(DataFormats.FileDrop) as string[];
                if (paths != null) AddFiles(paths);
            };

            Find<TextBox>("AliasInput").Text = settings.Alias;
            Find<TextBlock>("FolderValue").Text = settings.Folder;
            DisplayIdentity();
            SetTheme(settings.Dark);
            Navigate("Send");
            UpdateActions();
        }

        /// <summary>
        /// Casts without checks, so an unknown name yields null; only the callers that test for
        /// null, such as OnClick and the MachineAddress lookups, tolerate a missing element.
        /// </summary>
        T Find<T>(string name) where T : class { return (T)window.FindName(name); }
        void OnClick(string name, Action action) {
            Button button = Find<Button>(name);
            if (button != null) button.Click += delegate { action(); };
        }

        /// <summary>
        /// Shows only the matching page panel and marks its nav button Active; every name in pages
        /// needs both a Page element and a Nav button.
        /// </summary>
        void Navigate(string selected) {
            foreach (string page in pages) {
                bool active = page == selected;
                Find<FrameworkElement>(page + "Page").Visibility = active ? Visibility.Visible : Visibility.Collapsed;
                Find<Button>("Nav" + page).Tag = active ? "Active" : "";
            }
        }

        /// <summary>
        /// Tears down any previous client first, so one engine is current at a time and late events
        /// from the old one are filtered out by OnUi.
        /// </summary>
        public void Start() {
            StopEngine();
            connecting = true;
            Find<TextBlock>("ConnectionText").Text = "Conectando à rede local…";
            EngineClient next = new EngineClient();
            engine = next;
            // Handlers capture next rather than the engine field, so OnUi can tell whether the
            // sender is still the current client.
            next.Message += delegate(Dictionary<string, object> message) {
                OnUi(next, delegate { HandleMessage(message); });
            };
            // When the engine stops, the connection flags reset, the device list and any open
            // offer are discarded, and the user is told to retry.
            next.Stopped += delegate {
                OnUi(next, delegate {
                    ready = false;
                    connecting = false;
                    transferring = false;
                    Find<ProgressBar>("TransferProgress").Visibility = Visibility.Collapsed;
                    devices.Clear();
                    HideOffer();
                    TextBlock address = Find<TextBlock>("MachineAddress");
                    if (address != null) address.Visibility = Visibility.Collapsed;
                    Find<TextBlock>("ConnectionText").Text = "Conexão indisponível";
                    Note("Clique em Buscar para tentar novamente. Se outra edição estiver aberta, feche-a primeiro.");
                    UpdateActions();
                });
            };
            try {
                next.Start(enginePath, settings.Alias, settings.Folder, port);
            } catch (Exception) {
                Find<TextBlock>("ConnectionText").Text = "Conexão indisponível";
                Note("Confira se a pasta engine foi extraída junto com o aplicativo.");
                StopEngine();
            }
            UpdateActions();
        }

        /// <summary>
        /// Engine events arrive off the UI thread; this queues the action on the dispatcher and
        /// drops it if the window has closed or a newer Start has replaced the sender in the
        /// meantime.
        /// </summary>
        void OnUi(EngineClient sender, Action action) {
            if (window.Dispatcher.HasShutdownStarted) return;
            window.Dispatcher.BeginInvoke((Action)delegate {
                if (!closed && ReferenceEquals(sender, engine)) action();
            });
        }

        /// <summary>
        /// Routes by the message's type string; unknown types fall through and only refresh the
        /// buttons.
        /// </summary>
        void HandleMessage(Dictionary<string, object> message) {
            switch (Text(message, "type")) {
                case "ready":
                    ready = true;
                    connecting = false;
                    Find<TextBlock>("ConnectionText").Text = "Disponível na rede local";
                    ShowAddresses(message);
                    Note("");
                    break;
                case "devices":
                    UpdateDevices(List(message, "devices"));
                    break;
                case "incoming":
                    ShowOffer(message);
                    break;
                case "transfer":
                    UpdateTransfer(message);
                    break;
                // An error rolls back only the flag of the operation it names, so a failed send
                // re-enables sending and a failed probe stops waiting for its address.
                case "error":
                    string operation = Text(message, "operation");
                    if (operation == "send") { transferring = false; Find<ProgressBar>("TransferProgress").Visibility = Visibility.Collapsed; }
                    if (operation == "answer") answering = false;
                    if (operation == "probe") pendingAddress = null;
                    Note(Text(message, "message"));
                    break;
            }
            UpdateActions();
        }

        /// <summary>
        /// Rebuilds the list only when the ordered id, alias and address triples differ, then
        /// restores the previous selection by id, so unchanged updates keep the user's choice;
        /// entries without an id are dropped.
        /// </summary>
        void UpdateDevices(IEnumerable<Dictionary<string, object>> values) {
            ListBox list = Find<ListBox>("DeviceItems");
            string selected = list.SelectedValue as string;
            List<Row> next = values.Select(item => new Row { Id = Text(item, "id"), Name = Text(item, "alias"), Detail = Text(item, "address") }).Where(item => item.Id.Length > 0).ToList();
            if (!devices.Select(x => x.Id + "|" + x.Name + "|" + x.Detail).SequenceEqual(next.Select(x => x.Id + "|" + x.Name + "|" + x.Detail))) {
                devices.Clear();
                foreach (Row item in next) devices.Add(item);
                list.SelectedValue = selected;
            }
            if (pendingAddress == null) return;
            Row found = devices.FirstOrDefault(candidate => string.Equals(candidate.Detail, pendingAddress, StringComparison.OrdinalIgnoreCase) || string.Equals(candidate.Detail + ":53317", pendingAddress, StringComparison.OrdinalIgnoreCase));
            if (found == null) return;
            pendingAddress = null;
            list.SelectedValue = found.Id;
            Note("Dispositivo encontrado.");
        }

        /// <summary>
        /// Offers without an id are ignored; a new offer replaces any shown one, and offerId stays
        /// set until a receive transfer leaves pending or the engine stops.
        /// </summary>
        void ShowOffer(Dictionary<string, object> message) {
            if (Text(message, "id").Length == 0) return;
            offerId = Text(message, "id");
            inbox.Clear();
            foreach (Dictionary<string, object> file in List(message, "files")) inbox.Add(new Row { Name = Text(file, "name"), Detail = FileSize(Number(file, "size")) });
            Find<TextBlock>("IncomingTitle").Text = Text(message, "alias") + " quer enviar arquivos";
            Find<FrameworkElement>("IncomingPanel").Visibility = Visibility.Visible;
            Find<TextBlock>("ReceiveEmpty").Visibility = Visibility.Collapsed;
            Navigate("Receive");
        }

        void HideOffer() {
            offerId = null;
            answering = false;
            inbox.Clear();
            Find<FrameworkElement>("IncomingPanel").Visibility = Visibility.Collapsed;
            Find<TextBlock>("ReceiveEmpty").Visibility = Visibility.Visible;
        }

        /// <summary>
        /// State pending or active counts as a running transfer; any other state is final and is
        /// logged once in activity.
        /// </summary>
        void UpdateTransfer(Dictionary<string, object> message) {
            string state = Text(message, "state");
            string direction = Text(message, "direction");
            string content = Text(message, "message");
            transferring = state == "pending" || state == "active";
            // A receive that has left pending ends the offer, and its message replaces the
            // empty-state text on the Receive page.
            if (direction == "receive" && state != "pending") { HideOffer(); Find<TextBlock>("ReceiveEmpty").Text = content; }
            ProgressBar progress = Find<ProgressBar>("TransferProgress");
            bool visible = transferring && direction == "send";
            progress.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            long total = Number(message, "total");
            // Without a positive total the bar is indeterminate; otherwise bytes becomes a
            // percentage capped at 100, e.g. 250 of 1000 bytes gives 25.
            progress.IsIndeterminate = total <= 0;
            if (total > 0) progress.Value = Math.Min(100, Number(message, "bytes") * 100.0 / total);
            if (direction == "send") Note(content);
            if (transferring) return;
            string title = direction == "send" ? "Envio" : "Recebimento";
            activity.Insert(0, new Row { Name = title + " · " + TransferLabel(state), Detail = content });
            // Newest first, capped at 60 entries by dropping the oldest.
            if (activity.Count > 60) activity.RemoveAt(activity.Count - 1);
            // Only a completed send empties the queue, so declined or interrupted sends keep their
            // files for another try.
            if (direction == "send" && state == "completed") queue.Clear();
        }

        /// <summary>
        /// Any state other than completed or declined is labelled as interrupted.
        /// </summary>
        static string TransferLabel(string state) {
            if (state == "completed") return "concluído";
            if (state == "declined") return "recusado";
            return "interrompido";
        }

        void ChooseFiles() {
            OpenFileDialog dialog = new OpenFileDialog { Multiselect = true, CheckFileExists = true, Title = "Escolher arquivos" };
            if (dialog.ShowDialog(window) == true) AddFiles(dialog.FileNames);
        }

        /// <summary>
        /// Caps the queue at 64 and stops at the first file past the cap; paths already queued are
        /// skipped case-insensitively, files that do not exist are skipped silently, and path or
        /// access errors show a note while the loop continues.
        /// </summary>
        internal void AddFiles(IEnumerable<string> paths) {
            foreach (string path in paths) {
                if (queue.Count >= 64) { Note("Envie até 64 arquivos por vez."); break; }
                if (queue.Any(item => string.Equals(item.Id, path, StringComparison.OrdinalIgnoreCase))) continue;
                try {
                    FileInfo file = new FileInfo(path);
                    if (file.Exists) queue.Add(new Row { Id = file.FullName, Name = file.Name, Detail = FileSize(file.Length) });
                } catch (Exception error) {
                    if (!ExpectedFileError(error)) throw;
                    Note("Um dos arquivos não está disponível.");
                }
            }
            UpdateActions();
        }

        /// <summary>
        /// pendingAddress is set only after the probe command was accepted, so UpdateDevices can
        /// select the device once it appears.
        /// </summary>
        void Probe() {
            string address = Find<TextBox>("DeviceAddress").Text.Trim();
            IPAddress ignored;
            if (!TryEndpoint(address, out ignored)) { Note("Digite o endereço IP do outro dispositivo, com a porta se necessário."); return; }
            if (Send(new { type = "probe", address })) { pendingAddress = address; Note("Procurando o dispositivo…"); }
        }

        static bool TryEndpoint(string input, out IPAddress address) {
            if (IPAddress.TryParse(input, out address)) return true;
            Uri uri;
            return !input.Any(c => char.IsWhiteSpace(c) || "/?#@\\".Contains(c)) && Uri.TryCreate("http://" + input, UriKind.Absolute, out uri) && IPAddress.TryParse(uri.DnsSafeHost, out address) && uri.Port > 0;
        }

        void StartSend() {
            Row selected = Find<ListBox>("DeviceItems").SelectedItem as Row;
            // Re-checks the same conditions that enable SendButton before sending anything.
            if (!ready || transferring || offerId != null || selected == null || queue.Count == 0) return;
            if (!Send(new { type = "send", device = selected.Id, paths = queue.Select(x => x.Id).ToArray() })) return;
            // transferring is set before the engine reports anything and is cleared by a final
            // transfer message or a send error.
            transferring = true;
            Note("Aguardando a confirmação do outro dispositivo…");
            UpdateActions();
        }

        void Answer(bool accepted) {
            // answering blocks repeat clicks until HideOffer clears it or the engine reports an
            // answer error.
            if (offerId == null || answering) return;
            if (!Send(new { type = accepted ? "accept" : "reject", id = offerId })) return;
            answering = true;
            UpdateActions();
        }

        /// <summary>
        /// Returns false without sending while there is no engine or it is not ready; a throwing
        /// client shows a note but does not stop the engine or clear ready.
        /// </summary>
        bool Send(object command) {
            if (engine == null || !ready) return false;
            try {
                engine.Send(command);
                return true;
            } catch (Exception) {
                Note("Conexão indisponível. Clique em Buscar para tentar novamente.");
                return false;
            }
        }

        /// <summary>
        /// Derives every button's enabled state and the empty-list hints from the shared flags;
        /// handlers that change those flags call this afterwards.
        /// </summary>
        void UpdateActions() {
            Find<Button>("RefreshButton").IsEnabled = !connecting;
            Find<Button>("ProbeButton").IsEnabled = ready;
            Find<Button>("ClearFilesButton").IsEnabled = queue.Count > 0 && !transferring;
            Find<Button>("AddFilesButton").IsEnabled = !transferring;
            Find<Border>("DropZone").IsEnabled = !transferring;
            Find<Button>("ApplySettingsButton").IsEnabled = !transferring && offerId == null;
            Find<Button>("SendButton").IsEnabled = ready && !transferring && offerId == null && queue.Count > 0 && Find<ListBox>("DeviceItems").SelectedItem != null;
            Find<Button>("AcceptButton").IsEnabled = ready && offerId != null && !answering;
            Find<Button>("RejectButton").IsEnabled = ready && offerId != null && !answering;
            Find<TextBlock>("QueueEmpty").Visibility = queue.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            Find<TextBlock>("DevicesEmpty").Visibility = devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            Find<TextBlock>("ActivityEmpty").Visibility = activity.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Only updates the pending selectedFolder and its label; nothing is saved or passed to the
        /// engine until ApplySettings.
        /// </summary>
        void ChooseFolder() {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog()) {
                dialog.Description = "Escolha onde salvar os arquivos recebidos.";
                dialog.SelectedPath = selectedFolder;
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                selectedFolder = dialog.SelectedPath;
                Find<TextBlock>("FolderValue").Text = selectedFolder;
            }
        }

        /// <summary>
        /// Creates the saved receive folder if missing and opens it through the shell; any failure
        /// is reported on the Receive page.
        /// </summary>
        void OpenFolder() {
            try {
                Directory.CreateDirectory(settings.Folder);
                Process.Start(new ProcessStartInfo { FileName = settings.Folder, UseShellExecute = true });
            } catch (Exception) {
                Find<TextBlock>("ReceiveEmpty").Text = "Não foi possível abrir a pasta de recebimento.";
            }
        }

        /// <summary>
        /// Validates the alias with the same rules as LoadPreferences, creates the chosen folder,
        /// saves, then restarts the engine so it runs with the new alias and folder.
        /// </summary>
        void ApplySettings() {
            string alias = Find<TextBox>("AliasInput").Text.Trim();
            if (alias.Length == 0 || alias.Length > 48 || alias.Any(char.IsControl)) {
                Find<TextBlock>("SettingsNote").Text = "Digite um nome com até 48 caracteres.";
                return;
            }
            try {
                Directory.CreateDirectory(selectedFolder);
                Preferences next = new Preferences { Alias = alias, Folder = selectedFolder, Dark = settings.Dark, GuideLanguage = settings.GuideLanguage };
                SavePreferences(next);
                // settings is replaced only after the file write succeeds, so a failed save keeps
                // the values in use.
                settings = next;
                DisplayIdentity();
                Find<TextBlock>("SettingsNote").Text = "Preferências salvas.";
                Start();
            } catch (Exception error) {
                if (!ExpectedFileError(error)) throw;
                Find<TextBlock>("SettingsNote").Text = "Não foi possível salvar. Confira a pasta escolhida.";
            }
        }

        void DisplayIdentity() {
            Find<TextBlock>("MachineAlias").Text = settings.Alias;
            Find<TextBlock>("ReceiveFolder").Text = settings.Folder;
        }

        void ShowAddresses(Dictionary<string, object> message) {
            TextBlock label = Find<TextBlock>("MachineAddress");
            if (label == null) return;
            object value;
            IEnumerable addresses = message.TryGetValue("addresses", out value) ? value as IEnumerable : null;
            // Keeps at most two strings that parse as endpoints and are neither loopback nor an
            // any address, joined with a dot separator; with none the label is hidden.
            string[] filtered = addresses == null ? new string[0] : addresses.OfType<string>().Where(address => { IPAddress ip; return TryEndpoint(address, out ip) && !IPAddress.IsLoopback(ip) && !ip.Equals(IPAddress.Any) && !ip.Equals(IPAddress.IPv6Any); }).Take(2).ToArray();
            label.Text = string.Join("  ·  ", filtered);
            label.Visibility = filtered.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        void Note(string content) { Find<TextBlock>("SendNote").Text = content; }

        /// <summary>
        /// The theme applies at once; expected file errors while saving are swallowed and the
        /// in-memory flag stays toggled.
        /// </summary>
        void ToggleTheme() {
            settings.Dark = !settings.Dark;
            SetTheme(settings.Dark);
            try { SavePreferences(settings); } catch (Exception error) { if (!ExpectedFileError(error)) throw; }
        }

        /// <summary>
        /// Unlike ToggleTheme, save errors here propagate to the guide that called it.
        /// </summary>
        void SaveGuideLanguage(string language) {
            settings.GuideLanguage = language;
            SavePreferences(settings);
        }

        /// <summary>
        /// Builds a frozen brush per theme token and replaces the window resource of that name; the
        /// button's text names the theme it switches to.
        /// </summary>
        void SetTheme(bool dark) {
            foreach (Themes.Token token in Themes.Brushes) {
                SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? token.Dark : token.Light));
                brush.Freeze();
                window.Resources[token.Name] = brush;
            }
            Button theme = Find<Button>("ThemeButton");
            theme.ToolTip = dark ? "Usar tema claro" : "Usar tema escuro";
            theme.Content = dark ? "Tema claro" : "Tema escuro";
            AutomationProperties.SetName(theme, (string)theme.ToolTip);
        }

        /// <summary>
        /// Returns the stored preferences only when the file exists, fits the length limit and
        /// passes validation; otherwise, including expected file errors and
        /// InvalidOperationException, it falls back to the machine name and a folder under the user
        /// profile's Downloads.
        /// </summary>
        Preferences LoadPreferences() {
            try {
                FileInfo file = new FileInfo(settingsPath);
                if (file.Exists && file.Length <= json.MaxJsonLength) {
                    Preferences value = json.Deserialize<Preferences>(File.ReadAllText(settingsPath));
                    if (value != null && !string.IsNullOrWhiteSpace(value.Alias) && value.Alias.Length <= 48 && !value.Alias.Any(char.IsControl) && !string.IsNullOrWhiteSpace(value.Folder) && Path.IsPathRooted(value.Folder)) return value;
                }
            } catch (Exception error) {
                if (!ExpectedFileError(error) && !(error is InvalidOperationException)) throw;
            }
            return new Preferences { Alias = Environment.MachineName, Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "OceanoDrop") };
        }

        /// <summary>
        /// Writes a .new file first and then swaps it in, so an interrupted write leaves
        /// settings.json intact; the finally removes the temporary file if a step failed after
        /// creating it.
        /// </summary>
        void SavePreferences(Preferences value) {
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
            string temporary = settingsPath + ".new";
            try {
                File.WriteAllText(temporary, json.Serialize(value));
                if (File.Exists(settingsPath)) File.Replace(temporary, settingsPath, null);
                else File.Move(temporary, settingsPath);
            } finally {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// The exception types treated as recoverable file or path problems; callers rethrow
        /// anything else.
        /// </summary>
        static bool ExpectedFileError(Exception error) {
            return error is IOException || error is UnauthorizedAccessException || error is ArgumentException || error is NotSupportedException || error is SecurityException;
        }

        /// <summary>
        /// A missing key or a non-list value yields an empty sequence, and elements that are not
        /// objects are skipped.
        /// </summary>
        static IEnumerable<Dictionary<string, object>> List(Dictionary<string, object> value, string key) {
            object item;
            IEnumerable list = value.TryGetValue(key, out item) ? item as IEnumerable : null;
            return list == null ? Enumerable.Empty<Dictionary<string, object>>() : list.OfType<Dictionary<string, object>>();
        }

        /// <summary>
        /// Missing keys and non-string values both read as an empty string, so callers compare
        /// lengths or literals without null checks.
        /// </summary>
        static string Text(Dictionary<string, object> value, string key) {
            object item;
            return value.TryGetValue(key, out item) ? item as string ?? "" : "";
        }

        /// <summary>
        /// Formats the value with the invariant culture and parses it as a whole number; negatives
        /// clamp to 0 and values such as 1.5 give 0.
        /// </summary>
        static long Number(Dictionary<string, object> value, string key) {
            object item;
            long number;
            return value.TryGetValue(key, out item) && long.TryParse(Convert.ToString(item, System.Globalization.CultureInfo.InvariantCulture), out number) ? Math.Max(0, number) : 0;
        }

        /// <summary>
        /// Uses decimal units of 1000 with at most one fractional digit in the current culture,
        /// e.g. 1536000 bytes gives 1.5 MB.
        /// </summary>
        static string FileSize(long bytes) {
            if (bytes < 1000) return bytes + " B";
            if (bytes < 1000000) return (bytes / 1000.0).ToString("0.#") + " KB";
            if (bytes < 1000000000) return (bytes / 1000000.0).ToString("0.#") + " MB";
            return (bytes / 1000000000.0).ToString("0.#") + " GB";
        }

        /// <summary>
        /// Resets every connection flag and visible engine state; engine is nulled before Dispose
        /// so OnUi drops callbacks the old client still queues.
        /// </summary>
        void StopEngine() {
            ready = false;
            connecting = false;
            transferring = false;
            pendingAddress = null;
            Find<ProgressBar>("TransferProgress").Visibility = Visibility.Collapsed;
            EngineClient current = engine;
            engine = null;
            if (current != null) current.Dispose();
            devices.Clear();
            HideOffer();
            Find<TextBlock>("ReceiveEmpty").Text = "Nenhum pedido de transferência.";
            TextBlock address = Find<TextBlock>("MachineAddress");
            if (address != null) address.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// closed is set first so dispatcher callbacks already queued do nothing after disposal.
        /// </summary>
        public void Dispose() {
            closed = true;
            StopEngine();
        }
    }
}
