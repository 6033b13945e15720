/*
 * Builds a localized guide of example command lines for the bundled command-line engine inside a
 * window, in English, Spanish or a Portuguese default. The constructor finds named elements in the
 * window and renders the current language. It then listens for language changes on the selector
 * and for clicks from copy buttons anywhere within the page. Rendering swaps the active catalog,
 * rewrites the page texts and replaces the list of rows, and every row's command embeds the chosen
 * language after --lang. Copying puts a row's command on the clipboard, reports the outcome in the
 * status text, and relabels the clicked button until a two-second timer restores it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Threading;

namespace OceanoDrop.Desktop {
    internal sealed class CommandGuide {
        /// <summary>
        /// Relative path, so the copied commands assume a terminal opened in the folder that holds
        /// the engine subfolder.
        /// </summary>
        private const string Executable = @".\engine\oceanodrop-cli.exe";
        private readonly Window window;
        private readonly FrameworkElement page;
        private readonly ComboBox selector;
        private readonly Action<string> saveLanguage;
        private readonly Action<string> copyText;
        /// <summary>
        /// Restarted on each copy; its tick restores the label of the button that showed the
        /// feedback.
        /// </summary>
        private readonly DispatcherTimer copyFeedback = new DispatcherTimer {
            Interval = TimeSpan.FromSeconds(2)
        };
        /// <summary>
        /// The button currently showing copy feedback, or null; at most one button is relabeled at
        /// a time.
        /// </summary>
        private Button feedbackButton;
        /// <summary>
        /// Catalog for Language; Render replaces both together, and the status and button texts are
        /// read from it.
        /// </summary>
        private Catalog catalog;

        internal CommandGuide(
            Window window,
            string language,
            Action<string> saveLanguage,
            Action<string> copyText = null
        ) {
            this.window = window;
            this.saveLanguage = saveLanguage;
            // Callers can pass their own copier; otherwise the system clipboard is used.
            this.copyText = copyText ?? Clipboard.SetText;
            page = (FrameworkElement)window.FindName("GuidePage");
            selector = (ComboBox)window.FindName("GuideLanguage");
            // Render runs before the handler is attached, so choosing the initial selector value
            // does not go through ChangeLanguage and never saves the preference.
            Render(Normalize(language));
            selector.SelectedValue = Language;
            selector.SelectionChanged += ChangeLanguage;
            // Registered with handledEventsToo so clicks from buttons in the generated rows reach
            // CopyCommand even after another handler marked the Click handled.
            page.AddHandler(
                ButtonBase.ClickEvent,
                new RoutedEventHandler(CopyCommand),
                handledEventsToo: true
            );
            copyFeedback.Tick += (sender, args) => ResetCopyFeedback();
        }

        internal string Language { get; private set; }

        /// <summary>
        /// Case-insensitive match on "en" or "es"; every other value, null and empty included,
        /// becomes "pt-BR". For example "EN" gives "en", while "es-MX" gives "pt-BR".
        /// </summary>
        internal static string Normalize(string language) {
            if (string.Equals(
                language,
                "en",
                StringComparison.OrdinalIgnoreCase
            )) {
                return "en";
            }

            return string.Equals(
                language,
                "es",
                StringComparison.OrdinalIgnoreCase
            )
                ? "es"
                : "pt-BR";
        }

        /// <summary>
        /// Reads the language from the Tag of the chosen ComboBoxItem; items without a string Tag
        /// are ignored. Reselecting the active language does nothing, so there is no re-render and
        /// no save.
        /// </summary>
        private void ChangeLanguage(object sender, SelectionChangedEventArgs args) {
            var item = selector.SelectedItem as ComboBoxItem;
            var selected = item == null ? null : item.Tag as string;
            if (selected == null) {
                return;
            }

            var normalized = Normalize(selected);
            if (normalized == Language) {
                return;
            }
            // Clears the pending feedback before the rows it belongs to are replaced, so a later
            // tick cannot touch a button from the old list.
            ResetCopyFeedback();
            Render(normalized);
            // Saving comes after Render so that a failure message is written in the new language
            // and is not wiped when Render clears the status. Only IO and access errors are
            // caught; other exceptions propagate, with the new language already applied.
            try {
                saveLanguage(normalized);
            } catch (IOException) {
                SetText("GuideStatus", catalog.PreferenceFailure);
            } catch (UnauthorizedAccessException) {
                SetText("GuideStatus", catalog.PreferenceFailure);
            }
        }

        private void Render(string language) {
            Language = language;
            // Any code other than "en" or "es" picks the Portuguese catalog, matching what
            // Normalize returns.
            catalog = language == "en" ? English : language == "es" ? Spanish : Portuguese;
            // Sets the xml:lang of the page so text inside it is treated as the chosen language.
            page.Language = XmlLanguage.GetLanguage(language);
            SetText("GuideTitle", catalog.Title);
            SetText("GuideIntro", catalog.Intro);
            SetText("GuideLanguageLabel", catalog.LanguageLabel);
            SetText("GuideTip", catalog.Tip);
            // Clears any previous copy or preference message.
            SetText("GuideStatus", "");
            // Gives the selector a localized accessible name for screen readers.
            AutomationProperties.SetName(selector, catalog.LanguageLabel);

            // Each render replaces ItemsSource with new rows, so earlier buttons and their labels
            // are discarded. For "en" the send-file row reads .\engine\oceanodrop-cli.exe --lang
            // en send --to "My phone" -- "C:\Files\photo.jpg".
            var entries = (ItemsControl)window.FindName("GuideEntries");
            var to = "send --to " + Quoted(catalog.Device);
            entries.ItemsSource = new[] {
                Row(catalog.Help, "--help"),
                Row(catalog.SendHelp, "send --help"),
                Row(catalog.SendFile, to + " -- " + Quoted(catalog.File)),
                Row(catalog.SendMessage, to + " --text " + Quoted(catalog.Greeting)),
                Row(catalog.Version, "--version")
            };
        }

        /// <summary>
        /// Must run after Language is set, since the command embeds it; the copy button label also
        /// comes from the current catalog.
        /// </summary>
        private GuideRow Row(Explanation explanation, string arguments) {
            return new GuideRow {
                Title = explanation.Title,
                Description = explanation.Description,
                Command = Executable + " --lang " + Language + " " + arguments,
                CopyLabel = catalog.CopyLabel
            };
        }

        /// <summary>
        /// Wraps the value in double quotes without escaping; used only with catalog sample values.
        /// </summary>
        private static string Quoted(string value) {
            return "\"" + value + "\"";
        }

        /// <summary>
        /// Handles every Click bubbling through the page but acts only on buttons tagged
        /// "CopyCommand" that carry a non-empty command text in CommandParameter. OriginalSource is
        /// tried first, with Source as fallback when the click came from an element inside the
        /// button.
        /// </summary>
        private void CopyCommand(object sender, RoutedEventArgs args) {
            var button = args.OriginalSource as Button ?? args.Source as Button;
            if (button == null || !Equals(button.Tag, "CopyCommand")) {
                return;
            }

            var command = button.CommandParameter as string;
            if (string.IsNullOrEmpty(command)) {
                return;
            }

            // A failing clipboard shows up as ExternalException; the user is told to copy by hand
            // and the button offers to try again. Handled is set after either outcome.
            try {
                copyText(command);
                SetText("GuideStatus", catalog.Copied);
                ShowCopyFeedback(button, catalog.Copied);
            } catch (ExternalException) {
                SetText("GuideStatus", catalog.ClipboardBusy);
                ShowCopyFeedback(button, catalog.TryAgain);
            }
            args.Handled = true;
        }

        /// <summary>
        /// Throws if the named element is missing or is not a TextBlock.
        /// </summary>
        private void SetText(string name, string value) {
            ((TextBlock)window.FindName(name)).Text = value;
        }

        /// <summary>
        /// Resetting first restores any other button already showing feedback and restarts the
        /// two-second period.
        /// </summary>
        private void ShowCopyFeedback(Button button, string text) {
            ResetCopyFeedback();
            feedbackButton = button;
            // SetCurrentValue changes the shown content without replacing a binding or local value
            // set on Content.
            button.SetCurrentValue(ContentControl.ContentProperty, text);
            copyFeedback.Start();
        }

        /// <summary>
        /// Stops the timer and restores the copy label from the current catalog; when no button is
        /// pending it only stops the timer.
        /// </summary>
        private void ResetCopyFeedback() {
            copyFeedback.Stop();
            if (feedbackButton == null) {
                return;
            }
            feedbackButton.SetCurrentValue(
                ContentControl.ContentProperty,
                catalog.CopyLabel
            );
            feedbackButton = null;
        }

        /// <summary>
        /// One row in the guide list; its properties are public so data bindings can read them.
        /// </summary>
        internal sealed class GuideRow {
            public string Title { get; set; }
            public string Description { get; set; }
            public string Command { get; set; }
            public string CopyLabel { get; set; }
        }

        /// <summary>
        /// Title and description shown above one example command.
        /// </summary>
        private sealed class Explanation {
            public readonly string Title;
            public readonly string Description;

            public Explanation(string title, string description) {
                Title = title;
                Description = description;
            }
        }

        /// <summary>
        /// All texts for one language; the three instances below differ only in their strings.
        /// </summary>
        private sealed class Catalog {
            public string Title;
            public string Intro;
            public string LanguageLabel;
            public string Tip;
            public string Device;
            public string File;
            public string Greeting;
            public string CopyLabel;
            public string Copied;
            public string ClipboardBusy;
            public string TryAgain;
            public string PreferenceFailure;
            public Explanation Help;
            public Explanation SendHelp;
            public Explanation SendFile;
            public Explanation SendMessage;
            public Explanation Version;
        }

        /// <summary>
        /// Also the fallback catalog for any language other than English and Spanish.
        /// </summary>
        private static readonly Catalog Portuguese = new Catalog {
            Title = "Guia de comandos",
            Intro =
                "Abra o PowerShell na pasta extraída do OceanoDrop. Os exemplos usam a sintaxe em inglês. Escolha um idioma para ler as explicações e a ajuda do terminal.",
            LanguageLabel = "Idioma do guia",
            Tip =
                "Troque o nome do dispositivo e o caminho do arquivo pelos seus. Antes de enviar pelo terminal, feche a janela do OceanoDrop para liberar a porta padrão.",
            Device = "Meu celular",
            File = @"C:\Arquivos\foto.jpg",
            Greeting = "Olá!",
            CopyLabel = "Copiar comando",
            Copied = "Comando copiado.",
            ClipboardBusy =
                "A área de transferência está ocupada. Selecione o comando e copie manualmente.",
            TryAgain = "Tentar de novo",
            PreferenceFailure =
                "Idioma aplicado nesta sessão. A gravação da preferência falhou.",
            Help = new Explanation(
                "Abrir a ajuda geral",
                "Mostra os comandos e as opções disponíveis, com explicações em português."
            ),
            SendHelp = new Explanation(
                "Ver as opções de envio",
                "Explica como escolher o destino, informar o caminho dos arquivos ou enviar uma mensagem."
            ),
            SendFile = new Explanation(
                "Enviar um arquivo",
                "Informe o nome exato do outro dispositivo. O separador -- indica onde começam os caminhos dos arquivos."
            ),
            SendMessage = new Explanation(
                "Enviar uma mensagem",
                "Envie texto entre aspas para outro dispositivo da mesma rede."
            ),
            Version = new Explanation(
                "Consultar a versão",
                "Mostra a versão do OceanoDrop CLI instalada."
            )
        };

        private static readonly Catalog English = new Catalog {
            Title = "Command guide",
            Intro =
                "Open PowerShell in the extracted OceanoDrop folder. The examples use English command syntax. Choose a language for the explanations and terminal help.",
            LanguageLabel = "Guide language",
            Tip =
                "Replace the device name and file path with your own. Before sending from the terminal, close the OceanoDrop window to free the default port.",
            Device = "My phone",
            File = @"C:\Files\photo.jpg",
            Greeting = "Hello!",
            CopyLabel = "Copy command",
            Copied = "Command copied.",
            ClipboardBusy =
                "The clipboard is busy. Select the command and copy it manually.",
            TryAgain = "Try again",
            PreferenceFailure =
                "Language applied for this session. Saving the preference failed.",
            Help = new Explanation(
                "Open general help",
                "Lists available commands and options with descriptions in English."
            ),
            SendHelp = new Explanation(
                "View sending options",
                "Learn how to select a destination, supply file paths, or send a message."
            ),
            SendFile = new Explanation(
                "Send a file",
                "Use the other device's exact name. The -- separator marks the start of the file paths."
            ),
            SendMessage = new Explanation(
                "Send a message",
                "Send quoted text to another device on the same network."
            ),
            Version = new Explanation(
                "Check the version",
                "Shows the installed OceanoDrop CLI version."
            )
        };

        private static readonly Catalog Spanish = new Catalog {
            Title = "Guía de comandos",
            Intro =
                "Abre PowerShell en la carpeta extraída de OceanoDrop. Los ejemplos usan la sintaxis en inglés. Elige un idioma para leer las explicaciones y la ayuda de la terminal.",
            LanguageLabel = "Idioma de la guía",
            Tip =
                "Sustituye el nombre del dispositivo y la ruta del archivo por los tuyos. Antes de enviar desde la terminal, cierra la ventana de OceanoDrop para liberar el puerto predeterminado.",
            Device = "Mi móvil",
            File = @"C:\Archivos\foto.jpg",
            Greeting = "¡Hola!",
            CopyLabel = "Copiar comando",
            Copied = "Comando copiado.",
            ClipboardBusy =
                "El portapapeles está ocupado. Selecciona el comando y cópialo manualmente.",
            TryAgain = "Reintentar",
            PreferenceFailure =
                "Idioma aplicado durante esta sesión. Falló el guardado de la preferencia.",
            Help = new Explanation(
                "Abrir la ayuda general",
                "Muestra los comandos y las opciones disponibles, con explicaciones en español."
            ),
            SendHelp = new Explanation(
                "Ver las opciones de envío",
                "Explica cómo elegir el destino, indicar las rutas de los archivos o enviar un mensaje."
            ),
            SendFile = new Explanation(
                "Enviar un archivo",
                "Indica el nombre exacto del otro dispositivo. El separador -- marca el inicio de las rutas de los archivos."
            ),
            SendMessage = new Explanation(
                "Enviar un mensaje",
                "Envía texto entre comillas a otro dispositivo de la misma red."
            ),
            Version = new Explanation(
                "Consultar la versión",
                "Muestra la versión instalada de OceanoDrop CLI."
            )
        };
    }
}
