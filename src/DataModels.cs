/*
 * Plain data holders for a machine health report and the report's shop settings. SystemSnapshot
 * gathers hardware, OS, network, security, disk, startup and cleanup readings together with a
 * score and findings, and DiskDetail and StartupItem are the elements of its lists. ShopSettings
 * holds the report language, PDF style, licence flags and branding text, and fills Spanish or
 * English defaults from the current UI culture. I18n.T chooses between a Spanish and an English
 * string by language code. Both constructors pre-fill their fields, so every list on a new
 * snapshot starts empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace ZalnoVan
{
    /// <summary>
    /// One storage entry, used both for SystemSnapshot.PhysicalDisks and for
    /// SystemSnapshot.Volumes, with sizes in gigabytes.
    /// </summary>
    public class DiskDetail
    {
        public string Name { get; set; }
        public string MediaType { get; set; }
        public string SmartStatus { get; set; }
        public double TotalGB { get; set; }
        public double FreeGB { get; set; }
        public int TemperatureC { get; set; }
        public int WearPercent { get; set; }
        public int PowerOnHours { get; set; }

        /// <summary>
        /// Derived on every read from TotalGB and FreeGB; nothing is stored, so setting either size
        /// updates it at once.
        /// </summary>
        public double UsedPercent
        {
            get
            {
                // Written as a negated comparison so that zero, negative and NaN totals all return
                // 0 instead of dividing by zero.
                if (!(TotalGB > 0)) return 0;
                // Example: TotalGB 500 and FreeGB 125 give (375 / 500) * 100 = 75.0. The result is
                // rounded to one decimal, so 1/3 used becomes 33.3.
                return Math.Round(((TotalGB - FreeGB) / TotalGB) * 100.0, 1);
            }
        }
    }

    /// <summary>
    /// One program launched at sign-in, collected into SystemSnapshot.StartupItems; every field is
    /// free text.
    /// </summary>
    public class StartupItem
    {
        public string Name { get; set; }
        public string Command { get; set; }
        public string Scope { get; set; }
        public string LocationLabel { get; set; }
    }

    /// <summary>
    /// One full reading of the machine, plus the HealthScore and Findings worked out from it; the
    /// object is filled by property setters after construction.
    /// </summary>
    public class SystemSnapshot
    {
        public string SnapshotType { get; set; }
        public DateTime Timestamp { get; set; }
        public string ComputerName { get; set; }
        public string ManufacturerModel { get; set; }
        public string SerialNumber { get; set; }
        public string OsCaption { get; set; }
        public string OsBuild { get; set; }
        public double UptimeHours { get; set; }
        public string CpuName { get; set; }
        public int CpuCores { get; set; }
        public string GpuName { get; set; }
        public double GpuVramGB { get; set; }
        public string GpuDriverVersion { get; set; }
        public int SystemTempC { get; set; }
        public string NetworkAdapter { get; set; }
        public string NetworkType { get; set; }
        public int NetworkSpeedMbps { get; set; }
        public int PingMs { get; set; }
        public bool InternetOnline { get; set; }
        public double TotalRamGB { get; set; }
        public double AvailableRamGB { get; set; }
        public double RamUsedPercent { get; set; }
        public List<DiskDetail> PhysicalDisks { get; set; }
        public List<DiskDetail> Volumes { get; set; }
        public bool HasBattery { get; set; }
        public int BatteryHealthPercent { get; set; }
        public int BatteryChargePercent { get; set; }
        public bool AntivirusEnabled { get; set; }
        public bool FirewallEnabled { get; set; }
        public bool TpmPresent { get; set; }
        public bool BitLockerActive { get; set; }
        public int DeviceErrorsCount { get; set; }
        public List<string> DeviceErrorNames { get; set; }
        public int DaysSinceLastUpdate { get; set; }      // -1 unknown
        public int CriticalEventsLast7Days { get; set; }
        public int StartupAppsCount { get; set; }
        public List<string> StartupAppNames { get; set; }
        public List<StartupItem> StartupItems { get; set; }
        public double TempFolderSizeMB { get; set; }
        public double BrowserCacheSizeMB { get; set; }
        public int HealthScore { get; set; }
        public List<string> Findings { get; set; }

        /// <summary>
        /// Timestamp takes the local clock at creation, not the time readings finish. Every list
        /// starts empty so code can add to it or loop over it without null checks.
        /// </summary>
        public SystemSnapshot()
        {
            Timestamp = DateTime.Now;
            PhysicalDisks = new List<DiskDetail>();
            Volumes = new List<DiskDetail>();
            StartupAppNames = new List<string>();
            StartupItems = new List<StartupItem>();
            DeviceErrorNames = new List<string>();
            DaysSinceLastUpdate = -1;
            Findings = new List<string>();
        }

        /// <summary>
        /// Adds FreeGB over Volumes only; PhysicalDisks are not counted. The sum is rounded to two
        /// decimals, so 12.345 + 100.001 gives 112.35, and an empty list gives 0.
        /// </summary>
        public double TotalFreeDiskGB()
        {
            double total = 0.0;
            foreach (var v in Volumes) total += v.FreeGB;
            return Math.Round(total, 2);
        }
    }

    /// <summary>
    /// User preferences for the report: language, PDF theme, licence state and the shop branding
    /// printed on it.
    /// </summary>
    public class ShopSettings
    {
        public string Language { get; set; }                // "ES" or "EN"
        public bool PdfDarkMode { get; set; }
        public bool IsProUnlocked { get; set; }
        public string LicenseKey { get; set; }              // SI14 offline (RSA) or Gumroad alphanumeric key

        // Shop branding fields
        public string ShopName { get; set; }
        public string TechnicianName { get; set; }
        public string ContactInfo { get; set; }             // Phone, Email, Address
        public string WebsiteOrAddress { get; set; }
        public string LogoPath { get; set; }

        // Dynamic Customizable Notes
        public string WorkPerformedNotes { get; set; }
        public string RecommendationsNotes { get; set; }

        public ShopSettings()
        {
            // Only the two-letter language part of the UI culture is checked, so any Spanish
            // regional culture selects Spanish and every other culture selects English.
            string sysLang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            bool isSpanish = sysLang.Equals("es", StringComparison.OrdinalIgnoreCase);

            // Stored as the upper-case codes that I18n.T compares against.
            Language = isSpanish ? "ES" : "EN";
            PdfDarkMode = true;
            // Starts locked with an empty key; the licence logic decides whether PRO is unlocked.
            IsProUnlocked = false;
            LicenseKey = "";

            // Branding defaults are filled-in sample text in the chosen language and are meant to
            // be overwritten by the shop.
            ShopName = isSpanish ? "Mi Taller Informático" : "My PC Repair Shop";
            TechnicianName = isSpanish ? "Técnico Responsable" : "Lead Systems Technician";
            ContactInfo = isSpanish ? "WhatsApp: +34 600 000 000  |  soporte@mitaller.example" : "Phone: +1 (555) 000-0000  |  support@myshop.example";
            WebsiteOrAddress = isSpanish ? "www.mitaller.example" : "www.myshop.example";
            // An empty logo path means no logo has been chosen.
            LogoPath = "";

            // Each note is a block of "- " bullet lines joined by "\n", so whatever displays it
            // must keep line breaks.
            WorkPerformedNotes = isSpanish
                ? "- Auditoría completa de hardware, memoria RAM y salud SMART de discos.\n" +
                  "- Limpieza profunda de caché, archivos temporales y residuos del sistema.\n" +
                  "- Optimización del arranque de Windows y servicios en segundo plano.\n" +
                  "- Verificación de protección Antivirus, Firewall y estabilidad del kernel."
                : "- Full hardware, RAM, and drive S.M.A.R.T. health diagnostics.\n" +
                  "- Deep cleanup of temporary cache and unnecessary system junk.\n" +
                  "- Windows startup and background services optimization.\n" +
                  "- Verified real-time Antivirus, Firewall, and kernel stability.";

            // Same bullet-and-newline layout as WorkPerformedNotes, with two lines.
            RecommendationsNotes = isSpanish
                ? "- Mantener copia de seguridad periódica (regla 3-2-1) de documentos críticos.\n" +
                  "- Realizar mantenimiento preventivo y revisión térmica cada 12 meses."
                : "- Maintain regular 3-2-1 backups of critical documents and data.\n" +
                  "- Schedule preventive thermal and storage health checkup every 12 months.";
        }
    }

    /// <summary>
    /// Picks the English or Spanish text for the given UI language.
    /// </summary>
    public static class I18n
    {
        /// <summary>
        /// Only "EN", compared case-insensitively, returns the English text. Any other value,
        /// including null, "" or "FR", returns the Spanish text.
        /// </summary>
        public static string T(string lang, string es, string en)
        {
            return string.Equals(lang, "EN", StringComparison.OrdinalIgnoreCase) ? en : es;
        }
    }
}
