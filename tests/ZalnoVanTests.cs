/*
 * Tests of the command-line jobs through Program.Main and of the rules under them through the
 * public static calls. They run under Mono, where WMI is absent and Mono keeps its own registry,
 * and the ping goes to 127.0.0.1 through ZALNOVAN_PING_HOST.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using NUnit.Framework;

namespace ZalnoVan.Tests
{
    /// <summary>
    /// A SetUpFixture in this namespace runs once before every fixture here, so the variable is set
    /// before any Program.Main or scan call.
    /// </summary>
    [SetUpFixture]
    public class TestSetup
    {
        [OneTimeSetUp]
        public void PingThisMachine()
        {
            Environment.SetEnvironmentVariable("ZALNOVAN_PING_HOST", "127.0.0.1");
        }
    }

    [TestFixture]
    public class CommandLineTests
    {
        /// <summary>
        /// Swaps Console.Out to capture what Program.Main prints. The finally restores it even when
        /// the exit-code assertion fails, so later tests write to the real console.
        /// </summary>
        private static string Run(int expectedExit, params string[] args)
        {
            TextWriter original = Console.Out;
            var captured = new StringWriter();
            Console.SetOut(captured);
            try { Assert.That(Program.Main(args), Is.EqualTo(expectedExit)); }
            finally { Console.SetOut(original); }
            return captured.ToString();
        }

        [Test]
        public void DemoWritesFourCompletePdfs()
        {
            // Deleting the folder first makes the count of four come only from this run.
            string reports = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reports");
            if (Directory.Exists(reports)) Directory.Delete(reports, true);

            Run(0, "--demo");

            string[] pdfs = Directory.GetFiles(reports, "*.pdf");
            Assert.That(pdfs.Length, Is.EqualTo(4));
            foreach (string pdf in pdfs)
            {
                // Code page 28591 is ISO-8859-1, which maps each byte to one char, so binary PDF
                // content reads back without loss.
                string text = File.ReadAllText(pdf, System.Text.Encoding.GetEncoding(28591));
                Assert.That(text, Does.StartWith("%PDF-1.4"));
                Assert.That(text.TrimEnd(), Does.EndWith("%%EOF"));
            }
            // The demo is also expected to write the settings file.
            Assert.That(File.Exists(Scanner.GetSettingsPath()), Is.True);
        }

        [Test]
        public void VerifyKeyRefusesMalformedAndUnsignedKeys()
        {
            // Both refusals exit with code 2 and are reported in Spanish. A key with one part
            // fails the format check, while a two-part key whose signature does not verify fails
            // the signature check.
            Assert.That(Run(2, "--verify-key", "SI14.onlyonepart"), Does.Contain("VALID=False").And.Contain("Formato de clave SI14 inválido"));
            Assert.That(Run(2, "--verify-key", "SI14.eyJ0aWVyIjoiUFJPIn0.c2lnbmF0dXJl"), Does.Contain("VALID=False").And.Contain("Firma criptográfica inválida"));
        }

        [Test]
        public void ActivateKeyOutsideSi14IsRefusedAndNothingIsStored()
        {
            // Removes any licence left by an earlier test, so the assertions see only this call's
            // effect.
            LicenseManager.DeactivateLicense();

            string said = Run(2, "--activate-key", "ABCD-1234-EFGH");

            Assert.That(said, Does.Contain("ACTIVATED=False"));
            Assert.That(File.Exists(LicenseManager.GetLicenseFilePath()), Is.False);
            LicenseInfo current = LicenseManager.LoadCurrentLicense();
            Assert.That(current.IsValidPro, Is.False);
            // With no stored licence, LoadCurrentLicense falls back to the free edition.
            Assert.That(current.Owner, Is.EqualTo("Free Edition"));
        }
    }

    [TestFixture]
    public class HealthScoreTests
    {
        /// <summary>
        /// Baseline with antivirus and firewall on and 16 GB of RAM, used as a starting point that
        /// each test then worsens.
        /// </summary>
        private static SystemSnapshot Healthy()
        {
            return new SystemSnapshot { AntivirusEnabled = true, FirewallEnabled = true, TotalRamGB = 16 };
        }

        [Test]
        public void PenaltiesAddFindingsInTheChosenLanguage()
        {
            SystemSnapshot snap = Healthy();
            snap.FirewallEnabled = false;
            snap.StartupAppsCount = 13;
            snap.Volumes.Add(new DiskDetail { Name = "C:", TotalGB = 100, FreeGB = 5 });

            Scanner.CalculateHealthScore(snap, "ES");
            // Firewall off costs 10, 13 startup apps cost 8 and 5 GB free of 100 costs 15: 100 -
            // 10 - 8 - 15 = 67, with one finding each.
            Assert.That(snap.HealthScore, Is.EqualTo(100 - 10 - 8 - 15));
            Assert.That(snap.Findings, Has.Count.EqualTo(3));
            Assert.That(snap.Findings, Has.Some.Contains("Firewall de Windows desactivado"));

            // The same snapshot is scored again in English; the count staying at 3 shows the old
            // findings are cleared, not added to.
            Scanner.CalculateHealthScore(snap, "EN");
            Assert.That(snap.Findings, Has.Count.EqualTo(3), "findings are cleared before scoring again");
            Assert.That(snap.Findings, Has.Some.Contains("Critical low space on volume C:"));
            Assert.That(snap.Findings, Has.Some.Contains("High startup load (13 apps"));
        }

        [Test]
        public void SilentStartupPenaltyStillGivesTheOptimalMessage()
        {
            SystemSnapshot snap = Healthy();
            snap.StartupAppsCount = 10;
            snap.DaysSinceLastUpdate = -1;

            Scanner.CalculateHealthScore(snap, "EN");

            // Ten startup apps cost 4 points but add no finding, and -1 days since update costs
            // nothing, so the only finding is the optimal message.
            Assert.That(snap.HealthScore, Is.EqualTo(96));
            Assert.That(snap.Findings, Is.EqualTo(new[] { "All core hardware, storage, and security indicators are in optimal condition." }));
        }

        [Test]
        public void DeviceErrorsAreCappedAndTheScoreHasAFloor()
        {
            SystemSnapshot snap = Healthy();
            snap.DeviceErrorsCount = 5;
            Scanner.CalculateHealthScore(snap, "ES");
            // Five device errors cost 12 points, 100 - 88.
            Assert.That(snap.HealthScore, Is.EqualTo(88));

            snap.AntivirusEnabled = false;
            snap.PhysicalDisks.Add(new DiskDetail { Name = "A", SmartStatus = "CRITICAL" });
            snap.PhysicalDisks.Add(new DiskDetail { Name = "B", SmartStatus = "CRITICAL" });
            Scanner.CalculateHealthScore(snap, "ES");
            // Antivirus off and two CRITICAL disks on top of the device penalty must give exactly
            // 15.
            Assert.That(snap.HealthScore, Is.EqualTo(15));
        }
    }

    [TestFixture]
    public class StorageTests
    {
        [SetUp]
        public void ClearHistory()
        {
            // Runs before each test here so history counts start from an empty folder.
            foreach (string f in Directory.GetFiles(Scanner.GetHistoryDir())) File.Delete(f);
        }

        [Test]
        public void HistoryListsNewestFirstSkipsCorruptFilesAndKeepsFifty()
        {
            var start = new DateTime(2026, 1, 1, 10, 0, 0);
            // 52 snapshots one minute apart with scores 0 to 51, so the score identifies each
            // one's age.
            for (int i = 0; i < 52; i++)
                Scanner.SaveToHistory(new SystemSnapshot { ComputerName = "PC", Timestamp = start.AddMinutes(i), HealthScore = i });
            // A corrupt file whose name holds a far later date; the expected list still runs 51
            // down to 2, so it is skipped and takes no slot.
            File.WriteAllText(Path.Combine(Scanner.GetHistoryDir(), "20991231_235959_PC_1.json"), "{ not json");

            List<Tuple<string, SystemSnapshot>> list = Scanner.LoadHistoryList();

            Assert.That(list, Has.Count.EqualTo(50));
            Assert.That(list[0].Item2.HealthScore, Is.EqualTo(51));
            Assert.That(list[49].Item2.HealthScore, Is.EqualTo(2));
        }

        [Test]
        public void BeforeSnapshotRoundTrips()
        {
            var snap = new SystemSnapshot { ComputerName = "TALLER-01", HealthScore = 58, StartupAppsCount = 12 };
            snap.Findings.Add("Firewall de Windows desactivado.");
            snap.Volumes.Add(new DiskDetail { Name = "C:", TotalGB = 237.5, FreeGB = 12.3 });

            Scanner.SaveSnapshot(snap, Scanner.GetBeforeSnapshotPath());
            SystemSnapshot loaded = Scanner.LoadSnapshot(Scanner.GetBeforeSnapshotPath());

            Assert.That(loaded.ComputerName, Is.EqualTo("TALLER-01"));
            Assert.That(loaded.HealthScore, Is.EqualTo(58));
            Assert.That(loaded.Findings, Is.EqualTo(snap.Findings));
            // With a single volume, the total free space equals that volume's 12.3 GB.
            Assert.That(loaded.TotalFreeDiskGB(), Is.EqualTo(12.3));
        }

        [Test]
        public void SettingsRoundTripAndFallBackToDefaultsWhenCorrupt()
        {
            Scanner.SaveSettings(new ShopSettings { Language = "EN", PdfDarkMode = false, ShopName = "Taller Norte", WorkPerformedNotes = "- Limpieza\n- SMART" });
            ShopSettings loaded = Scanner.LoadSettings();
            Assert.That(loaded.Language, Is.EqualTo("EN"));
            Assert.That(loaded.PdfDarkMode, Is.False);
            Assert.That(loaded.ShopName, Is.EqualTo("Taller Norte"));
            Assert.That(loaded.WorkPerformedNotes, Is.EqualTo("- Limpieza\n- SMART"));

            File.WriteAllText(Scanner.GetSettingsPath(), "{ corrupt");
            // A file that is not valid JSON yields a default ShopSettings rather than an
            // exception.
            Assert.That(Scanner.LoadSettings().ShopName, Is.EqualTo(new ShopSettings().ShopName));
        }
    }

    [TestFixture]
    public class MaintenanceTests
    {
        /// <summary>
        /// The per-user Run key; values written here are what the scan reports with Scope "HKCU".
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [Test]
        public void StartupItemFoundByTheScanIsDisabled()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                k.SetValue("ZalnoVanTestUpdater", "/opt/updater --tray");

            SystemSnapshot snap = Scanner.RunScan("BEFORE", "ES");
            StartupItem item = snap.StartupItems.Single(i => i.Name == "ZalnoVanTestUpdater");
            Assert.That(item.Scope, Is.EqualTo("HKCU"));

            string err;
            Assert.That(Scanner.DisableStartupItem(item, out err), Is.True);
            Assert.That(Scanner.RunScan("AFTER", "ES").StartupAppNames, Has.No.Member("ZalnoVanTestUpdater"));
            // The value is gone after the first call, so a second call returns false.
            Assert.That(Scanner.DisableStartupItem(item, out err), Is.False, "already removed");
        }

        [Test]
        public void UnknownStartupScopeIsNotDisabled()
        {
            string err;
            Assert.That(Scanner.DisableStartupItem(new StartupItem { Name = "X", Scope = "OTHER" }, out err), Is.False);
            // An unknown scope fails with an empty err, which MainWindow shows without a
            // parenthesized reason.
            Assert.That(err, Is.Empty);
        }

        [Test]
        public void CleanupDeletesOldTempFilesAndKeepsRecentOnes()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zalnovan-clean-test");
            Directory.CreateDirectory(dir);
            string oldFile = Path.Combine(dir, "old.tmp");
            string newFile = Path.Combine(dir, "new.tmp");
            File.WriteAllBytes(oldFile, new byte[2048]);
            File.WriteAllBytes(newFile, new byte[10]);
            // Only this file is aged, six minutes back, so the test shows an old file is removed
            // and a just-written one kept.
            File.SetLastWriteTime(oldFile, DateTime.Now.AddMinutes(-6));

            Tuple<double, int> freed = Scanner.CleanTempFilesSafe(false);

            Assert.That(File.Exists(oldFile), Is.False);
            Assert.That(File.Exists(newFile), Is.True);
            // At least one, since other old files in the temp folder may be cleaned too; false
            // leaves browser caches out.
            Assert.That(freed.Item2, Is.GreaterThanOrEqualTo(1));
        }
    }

    [TestFixture]
    public class PdfReportTests
    {
        private static string Render(bool pro)
        {
            // Before 58 and after 81 give the Pro report something to compare.
            var current = new SystemSnapshot { ComputerName = "PC", HealthScore = 81, AntivirusEnabled = true };
            var before = new SystemSnapshot { ComputerName = "PC", HealthScore = 58 };
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pro ? "pro.pdf" : "free.pdf");
            PdfReportGenerator.Generate(path, current, before, new ShopSettings { Language = "EN", IsProUnlocked = pro, ShopName = "Taller Norte" });
            return File.ReadAllText(path, System.Text.Encoding.GetEncoding(28591));
        }

        [Test]
        public void OnlyTheFreeEditionCarriesTheWatermark()
        {
            string free = Render(false);
            // The free report has the watermark but neither the comparison nor the shop name; the
            // Pro one is the reverse.
            Assert.That(free, Does.Contain("ZALNOVAN FREE EDITION"));
            Assert.That(free, Does.Not.Contain("MAINTENANCE COMPARISON"));
            Assert.That(free, Does.Not.Contain("Taller Norte"));

            string pro = Render(true);
            Assert.That(pro, Does.Not.Contain("FREE EDITION"));
            Assert.That(pro, Does.Contain("MAINTENANCE COMPARISON"));
            Assert.That(pro, Does.Contain("Taller Norte"));
        }
    }
}
