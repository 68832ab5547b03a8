/*
 * The desktop window that Program.Main opens when no command-line job is given. Its controls are
 * built in code, without XAML, and every handler only joins the static calls of Scanner,
 * LicenseManager and PdfReportGenerator. Texts follow the language of the saved shop settings, so
 * a language change shows after the next start. Scans, cleanup and online activation run off the
 * UI thread because they block for seconds.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ZalnoVan
{
    /// <summary>
    /// Window whose tabs and controls are all created in code. The handlers share state through the
    /// fields below: settings, current and before, plus the output box that every message goes to.
    /// </summary>
    public class MainWindow : Window
    {
        /// <summary>
        /// Loaded once and then changed in place by ReadSettingsForm. The same object is saved in
        /// OnSaveSettings and passed to the PDF generator, so unsaved edits in the Shop tab still
        /// reach a report.
        /// </summary>
        private readonly ShopSettings settings;
        /// <summary>
        /// Fixed for the window's lifetime and "ES" when the saved language is null. Picking
        /// another language only writes settings.Language, which is why texts change after a
        /// restart.
        /// </summary>
        private readonly string lang;
        // current is the snapshot the PDF is made from; before is the saved "before" snapshot,
        // set by "Save as before" or loaded by the after session.
        private SystemSnapshot current;
        private SystemSnapshot before;

        /// <summary>
        /// Shared log: ShowSnapshot replaces its whole text, while Say appends a line. A message
        /// said before ShowSnapshot is therefore wiped by it.
        /// </summary>
        private readonly TextBox output = new TextBox { IsReadOnly = true, Height = 230, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        /// <summary>
        /// Each ListBoxItem keeps its SystemSnapshot in Tag, which OnHistorySelected reads back.
        /// </summary>
        private readonly ListBox historyList = new ListBox { Height = 300 };
        /// <summary>
        /// Each ListBoxItem keeps its StartupItem in Tag, which OnDisableStartup casts back.
        /// </summary>
        private readonly ListBox startupList = new ListBox { Height = 300 };
        private readonly CheckBox browserCacheCheck = new CheckBox { Margin = new Thickness(0, 4, 0, 4) };
        private readonly TextBlock licenseStatus = new TextBlock { Margin = new Thickness(0, 4, 0, 8), TextWrapping = TextWrapping.Wrap };
        private readonly TextBox licenseKeyBox = new TextBox();
        private readonly TextBox shopNameBox = new TextBox();
        private readonly TextBox technicianBox = new TextBox();
        private readonly TextBox contactBox = new TextBox();
        private readonly TextBox websiteBox = new TextBox();
        private readonly TextBox logoBox = new TextBox();
        private readonly TextBox workNotesBox = new TextBox { AcceptsReturn = true, Height = 70, TextWrapping = TextWrapping.Wrap };
        private readonly TextBox recommendationsBox = new TextBox { AcceptsReturn = true, Height = 50, TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Items are plain strings, so ReadSettingsForm can cast SelectedItem to string.
        /// </summary>
        private readonly ComboBox languageBox = new ComboBox { ItemsSource = new[] { "ES", "EN" } };
        private readonly CheckBox darkModeCheck = new CheckBox { Margin = new Thickness(0, 6, 0, 6) };

        /// <summary>
        /// Settings and lang must be set before any I18n.T call or BuildSettingsForm, because both
        /// read them.
        /// </summary>
        public MainWindow()
        {
            settings = Scanner.LoadSettings();
            lang = settings.Language ?? "ES";
            Title = I18n.T(lang, "ZalnoVan — Diagnóstico de PC", "ZalnoVan — PC Diagnostics");
            Width = 820;
            Height = 720;

            var tabs = new TabControl();
            tabs.Items.Add(Tab(I18n.T(lang, "Diagnóstico", "Diagnostics"),
                MakeButton(I18n.T(lang, "Analizar", "Analyze"), OnAnalyze),
                MakeButton(I18n.T(lang, "Guardar como \"antes\"", "Save as \"before\""), OnSaveBefore),
                MakeButton(I18n.T(lang, "Sesión \"después\"", "\"After\" session"), OnAfterSession),
                MakeButton(I18n.T(lang, "Informe PDF...", "PDF report..."), OnPdfReport)));
            // LoadHistory clears and refills this list. The handler's null check covers a
            // selection that no longer has an item.
            historyList.SelectionChanged += OnHistorySelected;
            tabs.Items.Add(Tab(I18n.T(lang, "Historial", "History"), historyList));
            tabs.Items.Add(Tab(I18n.T(lang, "Arranque", "Startup"), startupList,
                MakeButton(I18n.T(lang, "Desactivar seleccionado", "Disable selected"), OnDisableStartup)));
            browserCacheCheck.Content = I18n.T(lang, "Incluir caché de navegadores", "Include browser cache");
            tabs.Items.Add(Tab(I18n.T(lang, "Limpieza", "Cleanup"), browserCacheCheck,
                MakeButton(I18n.T(lang, "Limpiar archivos temporales", "Clean temporary files"), OnCleanup)));
            tabs.Items.Add(Tab(I18n.T(lang, "Taller", "Shop"), BuildSettingsForm()));
            tabs.Items.Add(Tab(I18n.T(lang, "Licencia", "License"), licenseStatus,
                Label(I18n.T(lang, "Clave de licencia:", "License key:")), licenseKeyBox,
                MakeButton(I18n.T(lang, "Activar", "Activate"), OnActivate),
                MakeButton(I18n.T(lang, "Desactivar licencia", "Deactivate license"), OnDeactivate)));

            var root = new DockPanel { Margin = new Thickness(8) };
            // In a DockPanel the last child fills the remaining space, so output is docked at the
            // bottom and added before tabs, which takes the rest.
            DockPanel.SetDock(output, Dock.Bottom);
            root.Children.Add(output);
            root.Children.Add(tabs);
            Content = root;

            // License status and history are read from disk when the window opens, before any
            // scan.
            ShowLicense();
            LoadHistory();
        }

        /// <summary>
        /// Scans on a thread-pool thread while the whole window is disabled, so no second scan or
        /// PDF can start meanwhile. Code after the await runs back on the UI thread, where the
        /// history file and lists are updated.
        /// </summary>
        private async void OnAnalyze(object sender, RoutedEventArgs e)
        {
            Say(I18n.T(lang, "Analizando el equipo...", "Scanning this PC..."));
            IsEnabled = false;
            try
            {
                current = await Task.Run(() => Scanner.RunScan("BEFORE", lang));
                Scanner.SaveToHistory(current);
            }
            catch (Exception ex) { Say(ex.Message); }
            finally { IsEnabled = true; }
            // If RunScan threw, current still holds the previous scan, or null. ShowSnapshot then
            // ignores null and ShowStartupItems leaves the list empty.
            ShowSnapshot(current);
            ShowStartupItems(current);
            LoadHistory();
        }

        /// <summary>
        /// Writes current to the fixed "before" path and keeps it in memory too. A PDF made in the
        /// same session therefore includes it without reloading.
        /// </summary>
        private void OnSaveBefore(object sender, RoutedEventArgs e)
        {
            if (current == null) { Say(I18n.T(lang, "Primero pulsa Analizar.", "Run Analyze first.")); return; }
            try
            {
                Scanner.SaveSnapshot(current, Scanner.GetBeforeSnapshotPath());
                before = current;
                Say(I18n.T(lang, "Snapshot \"antes\" guardado: ", "\"Before\" snapshot saved: ") + Scanner.GetBeforeSnapshotPath());
            }
            catch (Exception ex) { Say(ex.Message); }
        }

        /// <summary>
        /// Same flow as OnAnalyze, but the "before" snapshot is read from disk rather than memory.
        /// That way one saved in an earlier run of the program is found.
        /// </summary>
        private async void OnAfterSession(object sender, RoutedEventArgs e)
        {
            Say(I18n.T(lang, "Analizando el equipo tras el mantenimiento...", "Scanning this PC after the service..."));
            IsEnabled = false;
            try
            {
                current = await Task.Run(() => Scanner.RunScan("AFTER", lang));
                Scanner.SaveToHistory(current);
                before = Scanner.LoadSnapshot(Scanner.GetBeforeSnapshotPath());
            }
            catch (Exception ex) { Say(ex.Message); }
            finally { IsEnabled = true; }
            ShowSnapshot(current);
            ShowStartupItems(current);
            LoadHistory();
            // Stops when no scan has ever succeeded. The comparison is said after ShowSnapshot so
            // that the text replacement does not erase it, e.g. "Before: 58/100 -> After: 81/100".
            if (current == null) return;
            if (before == null)
                Say(I18n.T(lang, "No hay snapshot \"antes\" guardado para comparar.", "There is no saved \"before\" snapshot to compare."));
            else
                Say(I18n.T(lang, "Antes: ", "Before: ") + before.HealthScore + "/100   ->   " + I18n.T(lang, "Después: ", "After: ") + current.HealthScore + "/100");
        }

        /// <summary>
        /// Proposes a file name from the computer, e.g. "ZalnoVan_PC.pdf". ShowDialog returns a
        /// nullable bool, so "!= true" treats cancel and null alike.
        /// </summary>
        private void OnPdfReport(object sender, RoutedEventArgs e)
        {
            if (current == null) { Say(I18n.T(lang, "Primero pulsa Analizar.", "Run Analyze first.")); return; }
            var dialog = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = "ZalnoVan_" + current.ComputerName + ".pdf" };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                // Copies the form into settings without saving them, so the report uses what is on
                // screen.
                ReadSettingsForm();
                // Only a valid licence unlocks the Pro report; the free one carries the watermark.
                settings.IsProUnlocked = LicenseManager.LoadCurrentLicense().IsValidPro;
                // Before may be null when no "before" snapshot was saved or loaded. It is passed
                // on unchanged.
                PdfReportGenerator.Generate(dialog.FileName, current, before, settings);
                Say(I18n.T(lang, "Informe PDF generado: ", "PDF report written: ") + dialog.FileName);
            }
            catch (Exception ex) { Say(ex.Message); }
        }

        /// <summary>
        /// Only displays the chosen history entry. Current is not changed, so a PDF still comes
        /// from the last scan.
        /// </summary>
        private void OnHistorySelected(object sender, SelectionChangedEventArgs e)
        {
            var item = historyList.SelectedItem as ListBoxItem;
            if (item != null) ShowSnapshot((SystemSnapshot)item.Tag);
        }

        /// <summary>
        /// Removes the list entry only when DisableStartupItem succeeds. The reason is appended in
        /// parentheses only when err is non-empty. The entry stays in current.StartupItems until
        /// the next scan.
        /// </summary>
        private void OnDisableStartup(object sender, RoutedEventArgs e)
        {
            var item = startupList.SelectedItem as ListBoxItem;
            if (item == null) return;
            var startup = (StartupItem)item.Tag;
            string err;
            if (Scanner.DisableStartupItem(startup, out err))
            {
                startupList.Items.Remove(item);
                Say(I18n.T(lang, "Desactivado del arranque: ", "Removed from startup: ") + startup.Name);
            }
            else
            {
                Say(I18n.T(lang, "No se pudo desactivar ", "Could not disable ") + startup.Name + (string.IsNullOrEmpty(err) ? "" : " (" + err + ")"));
            }
        }

        private async void OnCleanup(object sender, RoutedEventArgs e)
        {
            // Read on the UI thread before Task.Run, since WPF controls cannot be read from the
            // worker thread.
            bool includeBrowserCache = browserCacheCheck.IsChecked == true;
            Say(I18n.T(lang, "Limpiando archivos temporales...", "Cleaning temporary files..."));
            IsEnabled = false;
            try
            {
                Tuple<double, int> freed = await Task.Run(() => Scanner.CleanTempFilesSafe(includeBrowserCache));
                // Item1 is megabytes and Item2 a file count, e.g. "Freed 12.5 MB (340 files)."
                Say(I18n.T(lang, "Liberados ", "Freed ") + freed.Item1 + " MB (" + freed.Item2 + I18n.T(lang, " archivos).", " files)."));
            }
            finally { IsEnabled = true; }
        }

        /// <summary>
        /// Writes the form to the settings file. A new language still waits for a restart because
        /// lang is never reassigned.
        /// </summary>
        private void OnSaveSettings(object sender, RoutedEventArgs e)
        {
            try
            {
                ReadSettingsForm();
                Scanner.SaveSettings(settings);
                Say(I18n.T(lang, "Ajustes del taller guardados.", "Shop settings saved."));
            }
            catch (Exception ex) { Say(ex.Message); }
        }

        /// <summary>
        /// Only fills the logo path box. Nothing is stored until Save settings or a PDF reads the
        /// form.
        /// </summary>
        private void OnPickLogo(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = I18n.T(lang, "Imágenes", "Images") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
            if (dialog.ShowDialog(this) == true) logoBox.Text = dialog.FileName;
        }

        private async void OnActivate(object sender, RoutedEventArgs e)
        {
            // Read on the UI thread before activation moves to the thread pool.
            string key = licenseKeyBox.Text;
            IsEnabled = false;
            try
            {
                LicenseInfo info = await Task.Run(() => LicenseManager.ActivateAndSave(key));
                Say(info.StatusMessage);
            }
            finally { IsEnabled = true; }
            // Re-reads the stored licence rather than showing info, so the status matches what was
            // saved on disk.
            ShowLicense();
        }

        private void OnDeactivate(object sender, RoutedEventArgs e)
        {
            LicenseManager.DeactivateLicense();
            Say(I18n.T(lang, "Licencia desactivada en este equipo.", "License removed from this PC."));
            ShowLicense();
        }

        /// <summary>
        /// A valid Pro licence adds a line with owner and expiry above the status message;
        /// otherwise only the message is shown.
        /// </summary>
        private void ShowLicense()
        {
            LicenseInfo info = LicenseManager.LoadCurrentLicense();
            licenseStatus.Text = info.IsValidPro
                ? "PRO — " + info.Owner + " (" + info.Expires + ")\n" + info.StatusMessage
                : info.StatusMessage;
        }

        /// <summary>
        /// Rebuilds the list from disk on each call, in the order LoadHistoryList returns. Each
        /// entry looks like "05/03/2026 14:30   PC   81/100", using local time.
        /// </summary>
        private void LoadHistory()
        {
            historyList.Items.Clear();
            foreach (var entry in Scanner.LoadHistoryList())
            {
                SystemSnapshot s = entry.Item2;
                historyList.Items.Add(new ListBoxItem { Content = s.Timestamp.ToLocalTime().ToString("dd/MM/yyyy HH:mm") + "   " + s.ComputerName + "   " + s.HealthScore + "/100", Tag = s });
            }
        }

        private void ShowStartupItems(SystemSnapshot snap)
        {
            // Clearing first means a null snapshot leaves the list empty, not showing stale items.
            startupList.Items.Clear();
            if (snap == null) return;
            foreach (StartupItem item in snap.StartupItems)
                startupList.Items.Add(new ListBoxItem { Content = item.Name + "   [" + item.LocationLabel + "]   " + item.Command, Tag = item });
        }

        /// <summary>
        /// Null leaves the output untouched. Otherwise the whole box is replaced: summary lines,
        /// one line per physical disk and per volume, a blank line, then one bullet per finding.
        /// </summary>
        private void ShowSnapshot(SystemSnapshot s)
        {
            if (s == null) return;
            var sb = new StringBuilder();
            sb.AppendLine(I18n.T(lang, "Índice de salud: ", "Health score: ") + s.HealthScore + "/100   (" + s.SnapshotType + ", " + s.Timestamp.ToLocalTime().ToString("dd/MM/yyyy HH:mm") + ")");
            sb.AppendLine(I18n.T(lang, "Equipo: ", "Computer: ") + s.ManufacturerModel + " (" + s.ComputerName + ")   " + I18n.T(lang, "Serie: ", "Serial: ") + s.SerialNumber);
            sb.AppendLine(I18n.T(lang, "Sistema: ", "OS: ") + s.OsCaption + " (Build " + s.OsBuild + ")");
            sb.AppendLine("CPU: " + s.CpuName + " (" + s.CpuCores + ")   GPU: " + s.GpuName);
            sb.AppendLine("RAM: " + s.TotalRamGB + " GB (" + s.RamUsedPercent + "% " + I18n.T(lang, "en uso", "in use") + ")");
            foreach (DiskDetail d in s.PhysicalDisks)
                sb.AppendLine(I18n.T(lang, "Disco: ", "Disk: ") + d.Name + " [" + d.MediaType + "] " + d.TotalGB + " GB — SMART " + d.SmartStatus);
            foreach (DiskDetail v in s.Volumes)
                sb.AppendLine(I18n.T(lang, "Unidad: ", "Volume: ") + v.Name + " — " + v.FreeGB + " / " + v.TotalGB + " GB " + I18n.T(lang, "libres", "free"));
            sb.AppendLine();
            foreach (string finding in s.Findings) sb.AppendLine("• " + finding);
            output.Text = sb.ToString();
        }

        /// <summary>
        /// Scrolls after appending so the newest line stays visible.
        /// </summary>
        private void Say(string line)
        {
            output.AppendText(line + Environment.NewLine);
            output.ScrollToEnd();
        }

        /// <summary>
        /// Fills the field controls from settings once per window. Any language other than "en", in
        /// any case, selects "ES".
        /// </summary>
        private UIElement BuildSettingsForm()
        {
            shopNameBox.Text = settings.ShopName;
            technicianBox.Text = settings.TechnicianName;
            contactBox.Text = settings.ContactInfo;
            websiteBox.Text = settings.WebsiteOrAddress;
            logoBox.Text = settings.LogoPath;
            workNotesBox.Text = settings.WorkPerformedNotes;
            recommendationsBox.Text = settings.RecommendationsNotes;
            languageBox.SelectedItem = lang.ToUpperInvariant() == "EN" ? "EN" : "ES";
            darkModeCheck.IsChecked = settings.PdfDarkMode;
            darkModeCheck.Content = I18n.T(lang, "PDF en modo oscuro", "Dark mode PDF");

            var form = new StackPanel();
            form.Children.Add(Label(I18n.T(lang, "Nombre del taller:", "Shop name:")));
            form.Children.Add(shopNameBox);
            form.Children.Add(Label(I18n.T(lang, "Técnico:", "Technician:")));
            form.Children.Add(technicianBox);
            form.Children.Add(Label(I18n.T(lang, "Contacto:", "Contact:")));
            form.Children.Add(contactBox);
            form.Children.Add(Label(I18n.T(lang, "Web o dirección:", "Website or address:")));
            form.Children.Add(websiteBox);
            form.Children.Add(Label(I18n.T(lang, "Logotipo:", "Logo:")));
            form.Children.Add(logoBox);
            form.Children.Add(MakeButton("...", OnPickLogo));
            form.Children.Add(Label(I18n.T(lang, "Intervención realizada:", "Work performed:")));
            form.Children.Add(workNotesBox);
            form.Children.Add(Label(I18n.T(lang, "Recomendaciones:", "Recommendations:")));
            form.Children.Add(recommendationsBox);
            form.Children.Add(Label(I18n.T(lang, "Idioma (tras reiniciar):", "Language (after restart):")));
            form.Children.Add(languageBox);
            form.Children.Add(darkModeCheck);
            form.Children.Add(MakeButton(I18n.T(lang, "Guardar ajustes", "Save settings"), OnSaveSettings));
            return new ScrollViewer { Content = form, Height = 400 };
        }

        /// <summary>
        /// Copies every control back into the shared settings object. A missing language selection
        /// falls back to the window's lang.
        /// </summary>
        private void ReadSettingsForm()
        {
            settings.ShopName = shopNameBox.Text;
            settings.TechnicianName = technicianBox.Text;
            settings.ContactInfo = contactBox.Text;
            settings.WebsiteOrAddress = websiteBox.Text;
            settings.LogoPath = logoBox.Text;
            settings.WorkPerformedNotes = workNotesBox.Text;
            settings.RecommendationsNotes = recommendationsBox.Text;
            settings.Language = (string)languageBox.SelectedItem ?? lang;
            settings.PdfDarkMode = darkModeCheck.IsChecked == true;
        }

        /// <summary>
        /// Children are stacked vertically in argument order, which is their order on screen.
        /// </summary>
        private static TabItem Tab(string header, params UIElement[] children)
        {
            var panel = new StackPanel { Margin = new Thickness(8) };
            foreach (UIElement child in children) panel.Children.Add(child);
            return new TabItem { Header = header, Content = panel };
        }

        /// <summary>
        /// Buttons are left-aligned so they keep their text width inside the stretching
        /// StackPanels.
        /// </summary>
        private static Button MakeButton(string text, RoutedEventHandler click)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 4, 0, 4), Padding = new Thickness(8, 3, 8, 3), HorizontalAlignment = HorizontalAlignment.Left };
            button.Click += click;
            return button;
        }

        private static TextBlock Label(string text)
        {
            return new TextBlock { Text = text, Margin = new Thickness(0, 6, 0, 2) };
        }
    }
}
