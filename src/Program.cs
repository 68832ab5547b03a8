/*
 * Dispatches on the first command-line argument. "--demo" builds sample reports, while
 * "--verify-key" and "--activate-key" take a key from the second argument and print the license
 * result. Any other input opens the WPF main window. Command-line paths return exit codes: 0 on
 * success or a valid Pro license, 2 for a license that is not valid Pro, and 1 when the demo
 * throws. The demo takes a live scan and derives a worse "before" snapshot from it. It then saves
 * shop settings and renders four PDFs through PdfReportGenerator, each from a different
 * combination of language, theme and Pro state.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ZalnoVan
{
    public static class Program
    {
        /// <summary>
        /// WPF requires the UI thread to be single-threaded apartment, so this attribute must stay
        /// on Main for the window path to work.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Unknown flags, and a key flag given without a key, are not rejected here; they fall
            // through to the desktop window.
            if (args != null && args.Length > 0)
            {
                if (args[0] == "--demo")
                {
                    return RunCliDemo();
                }
                if (args[0] == "--verify-key" && args.Length > 1)
                {
                    return RunVerifyKeyTest(args[1]);
                }
                if (args[0] == "--activate-key" && args.Length > 1)
                {
                    return RunActivateKeyCli(args[1]);
                }
            }

            return RunWindow();
        }

        // Kept out of Main so the command-line jobs run where WPF is absent (Mono): the JIT loads
        // PresentationFramework only when this method is called.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RunWindow()
        {
            // Run blocks until the window closes, so the GUI path always returns 0 whatever
            // happens inside the window.
            Application app = new Application();
            MainWindow window = new MainWindow();
            app.Run(window);
            return 0;
        }

        /// <summary>
        /// Only reports the verification result; the exit code is 0 when IsValidPro is true and 2
        /// otherwise, so scripts can branch on it.
        /// </summary>
        private static int RunVerifyKeyTest(string key)
        {
            LicenseInfo info = LicenseManager.VerifyOfflineRsaKey(key);
            Console.WriteLine("VALID=" + info.IsValidPro + " | OWNER=" + info.Owner + " | EXP=" + info.Expires + " | MSG=" + info.StatusMessage);
            return info.IsValidPro ? 0 : 2;
        }

        private static int RunActivateKeyCli(string key)
        {
            // Goes through ActivateAndSave rather than VerifyOfflineRsaKey, and uses the same 0/2
            // exit-code convention as the verify path.
            LicenseInfo info = LicenseManager.ActivateAndSave(key);
            Console.WriteLine("ACTIVATED=" + info.IsValidPro + " | OWNER=" + info.Owner + " | MSG=" + info.StatusMessage);
            return info.IsValidPro ? 0 : 2;
        }

        private static int RunCliDemo()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string reportsDir = System.IO.Path.Combine(baseDir, "reports");
                // Reports are written next to the executable, so the "reports" folder is created
                // first or the PDF writes would fail.
                if (!System.IO.Directory.Exists(reportsDir)) System.IO.Directory.CreateDirectory(reportsDir);

                // Step 1: Real Telemetry Scan snapshot
                Console.WriteLine("[1/4] Escaneando telemetría real con ZalnoVan...");
                // The live scan serves as the "after" state; the "before" snapshot below starts
                // from a second scan and is then made worse.
                SystemSnapshot actualSnapshot = Scanner.RunScan("AFTER", "ES");
                
                // Create a highly suboptimal BEFORE simulation snapshot for comparison graphs
                SystemSnapshot beforeSnapshot = Scanner.RunScan("BEFORE", "ES");
                // The "before" values are offsets from the live scan. For example, 5 startup apps
                // become 12 and 120.3 MB of temp files becomes 3540.8 MB.
                beforeSnapshot.StartupAppsCount = actualSnapshot.StartupAppsCount + 7;
                beforeSnapshot.TempFolderSizeMB = Math.Round(actualSnapshot.TempFolderSizeMB + 3420.5, 1);
                if (beforeSnapshot.Volumes.Count > 0)
                {
                    // Free space is cut by 14.8 GB with a floor of 1.0; for example, 10.0 GB free
                    // gives max(1.0, -4.8) = 1.0.
                    beforeSnapshot.Volumes[0].FreeGB = Math.Max(1.0, Math.Round(actualSnapshot.Volumes[0].FreeGB - 14.8, 1));
                }
                // The score drops 18 points but not below 45: a score of 70 gives 52, and a score
                // of 50 gives 45.
                beforeSnapshot.HealthScore = Math.Max(45, actualSnapshot.HealthScore - 18);

                // Step 2: Prepare professional Shop settings with Logo and custom text
                ShopSettings shop = new ShopSettings
                {
                    Language = "ES",
                    PdfDarkMode = true,
                    IsProUnlocked = true,
                    ShopName = "Nova Systems Lab",
                    TechnicianName = "Luis R. — Técnico Especialista SMR/ASIR",
                    ContactInfo = "WhatsApp: +34 600 000 000  |  contact@pulsedemo.example",
                    WebsiteOrAddress = "pulsedemo.example  |  Nova Technologies Ecosystem",
                    LogoPath = "",
                    WorkPerformedNotes = "- Auditoría completa de hardware, memoria RAM y telemetría SMART de discos.\n- Limpieza profunda de 14.8 GB de caché, archivos temporales y residuos.\n- Optimización del arranque de Windows (-7 aplicaciones en segundo plano).\n- Verificación de protección Antivirus, Firewall y estabilidad del kernel.",
                    RecommendationsNotes = "- Mantener copia de seguridad periódica (regla 3-2-1) de documentos críticos.\n- Liberar espacio en la partición D: (VMs) para mantener rendimiento óptimo.\n- Realizar revisión preventiva cada 12 meses."
                };
                // The demo shop settings are saved through Scanner before any report is generated.
                Scanner.SaveSettings(shop);

                // Step 3: Generate Premium Dark Mode PDF (Spanish)
                string pdfDarkPath = System.IO.Path.Combine(reportsDir, "ZalnoVan_OSCURO_Premium_ES.pdf");
                Console.WriteLine("[2/4] Generando PDF Oscuro Obsidiana (ES): " + pdfDarkPath);
                // Each Generate call receives the after snapshot first, then the before snapshot,
                // then the settings that choose language, theme and branding.
                PdfReportGenerator.Generate(pdfDarkPath, actualSnapshot, beforeSnapshot, shop);

                // Step 4: Generate ultra-clean Light Mode PDF for Printing (Spanish)
                ShopSettings shopLight = new ShopSettings
                {
                    Language = "ES",
                    PdfDarkMode = false,
                    IsProUnlocked = true,
                    ShopName = shop.ShopName,
                    TechnicianName = shop.TechnicianName,
                    ContactInfo = shop.ContactInfo,
                    WebsiteOrAddress = shop.WebsiteOrAddress,
                    LogoPath = "",
                    WorkPerformedNotes = shop.WorkPerformedNotes,
                    RecommendationsNotes = shop.RecommendationsNotes
                };
                // The light copy reuses the dark settings' text and changes only the theme, so the
                // two Spanish PDFs differ just in colours.
                string pdfLightPath = System.IO.Path.Combine(reportsDir, "ZalnoVan_CLARO_Impresion_ES.pdf");
                Console.WriteLine("[3/4] Generando PDF Claro Ejecutivo para Imprimir (ES): " + pdfLightPath);
                PdfReportGenerator.Generate(pdfLightPath, actualSnapshot, beforeSnapshot, shopLight);

                // Step 5: Generate English Global Dark PDF
                ShopSettings shopEn = new ShopSettings
                {
                    Language = "EN",
                    PdfDarkMode = true,
                    IsProUnlocked = true,
                    ShopName = "Apex Hardware & MSP Diagnostics",
                    TechnicianName = "Luis R. — Senior Systems Specialist",
                    ContactInfo = "Phone: +1 (555) 234-5678  |  support@pulsedemo.example",
                    WebsiteOrAddress = "pulsedemo.example  |  Powered by Nova Technologies",
                    LogoPath = "",
                    WorkPerformedNotes = "- Complete hardware, RAM, and drive SMART telemetry diagnostics.\n- Deep cleanup of 14.8 GB temporary cache and system junk files.\n- Windows startup optimization (removed 7 background bloatware items).\n- Verified real-time Antivirus, Firewall policies, and kernel stability.",
                    RecommendationsNotes = "- Keep automated 3-2-1 backups of critical files and virtual machines.\n- Free up storage on volume D: (VMs) to maintain optimal SSD/HDD I/O."
                };
                // A separate English scan is taken for this report; the before snapshot is still
                // the one derived from the Spanish scan.
                SystemSnapshot actualSnapshotEn = Scanner.RunScan("AFTER", "EN");
                string pdfDarkEnPath = System.IO.Path.Combine(reportsDir, "ZalnoVan_DARK_Global_EN.pdf");
                Console.WriteLine("[4/5] Generando PDF Dark Mode en Inglés (EN): " + pdfDarkEnPath);
                PdfReportGenerator.Generate(pdfDarkEnPath, actualSnapshotEn, beforeSnapshot, shopEn);

                // Step 6: Generate FREE watermark PDF copy
                ShopSettings shopFree = new ShopSettings
                {
                    Language = "ES",
                    PdfDarkMode = true,
                    IsProUnlocked = false
                };
                // These settings set only language, dark mode and a locked Pro state; the other
                // shop fields are left at their defaults.
                string pdfFreePath = System.IO.Path.Combine(reportsDir, "ZalnoVan_FREE_Watermark_ES.pdf");
                Console.WriteLine("[5/5] Generando PDF Modo FREE con marca de agua: " + pdfFreePath);
                PdfReportGenerator.Generate(pdfFreePath, actualSnapshot, beforeSnapshot, shopFree);

                Console.WriteLine("LISTO -> ZalnoVan completado con éxito.");
                return 0;
            }
            catch (Exception demoEx)
            {
                // Any failure in scanning, saving or rendering ends the demo here; the full
                // exception is printed to stderr and the exit code is 1.
                Console.Error.WriteLine("ERROR: " + demoEx.ToString());
                return 1;
            }
        }
    }
}
