/*
 * Collects a health snapshot of the local Windows machine and supports the repair workflow around
 * it. RunScan fills a SystemSnapshot through a fixed series of probes. The probes read WMI, the
 * registry, network interfaces, the System event log and folder sizes. CalculateHealthScore then
 * turns those fields into a penalty score and a list of findings. The same static class stores
 * snapshots and shop settings as JSON under the application folder, lists history newest first,
 * deletes temporary and browser-cache files, and removes startup entries whose Scope was recorded
 * during the scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;

using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ZalnoVan
{
    /// <summary>
    /// The class is static and keeps no fields. Every probe writes only into the SystemSnapshot
    /// passed to it, and the persistence helpers work on files beside the executable.
    /// </summary>
    public static class Scanner
    {
        /// <summary>
        /// Builds a complete snapshot in one synchronous call. The snapshot type and the timestamp
        /// are stamped first, so any history file name derived from Timestamp reflects when the
        /// scan started, not when it ended.
        /// </summary>
        public static SystemSnapshot RunScan(string snapshotType, string lang)
        {
            var snap = new SystemSnapshot();
            snap.SnapshotType = snapshotType;
            snap.Timestamp = DateTime.Now;
            snap.ComputerName = Environment.MachineName;

            // Each probe catches its own exceptions, so a failing WMI class or registry key only
            // leaves that probe's fields at their defaults or fallback labels, and the remaining
            // probes still run.
            ScanOperatingSystemAndRam(snap);
            ScanComputerModelAndBios(snap);
            ScanCpu(snap);
            ScanGpu(snap);
            ScanNetwork(snap);
            ScanSystemTemperature(snap);
            ScanPhysicalDisks(snap);
            ScanVolumes(snap);
            ScanBattery(snap);
            ScanSecurity(snap);
            ScanTpmAndBitLocker(snap);
            ScanDeviceManagerErrors(snap);
            ScanWindowsUpdateRecency(snap);
            ScanStartupApps(snap);
            ScanTempSize(snap);
            ScanBrowserCacheSize(snap); // Browser cache size & directories scan
            ScanRecentCriticalEvents(snap);

            // Scoring must stay last because it reads disks, volumes, security flags, startup
            // count, temp size, battery, events, RAM, device errors and update age, which the
            // probes above fill in.
            CalculateHealthScore(snap, lang);
            return snap;
        }


        /// <summary>
        /// Reads the first Win32_OperatingSystem instance for caption, build, memory and boot time.
        /// WMI reports both memory figures in kilobytes.
        /// </summary>
        private static void ScanOperatingSystemAndRam(SystemSnapshot snap)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Caption, BuildNumber, LastBootUpTime, TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject os in searcher.Get())
                    {
                        snap.OsCaption = SafeStr(os["Caption"], "Windows");
                        snap.OsBuild = SafeStr(os["BuildNumber"], "");

                        // Worked example: TotalVisibleMemorySize 16,647,168 KB / 1,048,576 = 15.9
                        // GB. FreePhysicalMemory 8,388,608 KB gives 8.0 GB, and used is
                        // (16,647,168 − 8,388,608) / 16,647,168 = 49.6%. A zero total skips all
                        // three fields so there is no division by zero.
                        double totalKb = SafeDouble(os["TotalVisibleMemorySize"]);
                        double freeKb = SafeDouble(os["FreePhysicalMemory"]);
                        if (totalKb > 0)
                        {
                            snap.TotalRamGB = Math.Round(totalKb / (1024.0 * 1024.0), 1);
                            snap.AvailableRamGB = Math.Round(freeKb / (1024.0 * 1024.0), 1);
                            snap.RamUsedPercent = Math.Round(((totalKb - freeKb) / totalKb) * 100.0, 1);
                        }

                        // LastBootUpTime is a CIM datetime string, which
                        // ManagementDateTimeConverter turns into local time. Uptime is measured
                        // against DateTime.Now in hours with one decimal.
                        string bootStr = SafeStr(os["LastBootUpTime"], "");
                        if (!string.IsNullOrEmpty(bootStr))
                        {
                            DateTime boot = ManagementDateTimeConverter.ToDateTime(bootStr);
                            snap.UptimeHours = Math.Round((DateTime.Now - boot).TotalHours, 1);
                        }
                        // Only one operating system instance is read.
                        break;
                    }
                }
            }
            catch
            {
                // Any failure here, including an unparsable boot time after the RAM fields were
                // already set, replaces the caption with the runtime's OSVersion text.
                snap.OsCaption = Environment.OSVersion.ToString();
            }
        }

        // Detecta placeholders genéricos de placas base / fabricantes OEM que no
        // aportan información al técnico y solo añaden ruido en el informe.
        // Ejemplos típicos: "Default string", "To be filled by O.E.M.",
        // "System Product Name", "System manufacturer", "None", "N/A", "OEM".
        private static bool IsPlaceholderOem(string s)
        {
            // Null or whitespace counts as a placeholder, so callers can use this single test to
            // blank both missing and generic values. The match is exact after trimming and
            // lowercasing, so a value with extra words, such as a number appended, is kept.
            if (string.IsNullOrWhiteSpace(s)) return true;
            string lv = s.Trim().ToLowerInvariant();
            return lv == "default string"
                || lv == "to be filled by o.e.m."
                || lv == "system product name"
                || lv == "system manufacturer"
                || lv == "system serial number"
                || lv == "none"
                || lv == "n/a"
                || lv == "oem";
        }

        /// <summary>
        /// Produces ManufacturerModel and SerialNumber in two independent try blocks, so a failure
        /// reading one does not blank the other.
        /// </summary>
        private static void ScanComputerModelAndBios(SystemSnapshot snap)
        {
            // Modelo y fabricante: intentamos primero Win32_ComputerSystem (placa do PC completo)
            // y si devuelve placeholders, caemos a Win32_BaseBoard (placa madre OEM), buscando el
            // primer valor real. Esto evita mostrar "Default string" en equipos clónicos.
            try
            {
                string man = "";
                string mod = "";

                using (var cs = new ManagementObjectSearcher(
                    "SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                {
                    foreach (ManagementObject sysObj in cs.Get())
                    {
                        man = SafeStr(sysObj["Manufacturer"], "").Trim();
                        mod = SafeStr(sysObj["Model"], "").Trim();
                        break;
                    }
                }

                // Each half is filtered separately, so a real manufacturer paired with a
                // placeholder model still shows just the manufacturer.
                if (IsPlaceholderOem(man)) man = "";
                if (IsPlaceholderOem(mod)) mod = "";

                // The baseboard is consulted only when both computer-system values were rejected,
                // and only its first row is used; any of its own placeholders stay empty.
                if (string.IsNullOrEmpty(man) && string.IsNullOrEmpty(mod))
                {
                    using (var bb = new ManagementObjectSearcher(
                        "SELECT Manufacturer, Product FROM Win32_BaseBoard"))
                    {
                        foreach (ManagementObject b in bb.Get())
                        {
                            string bm = SafeStr(b["Manufacturer"], "").Trim();
                            string bp = SafeStr(b["Product"], "").Trim();
                            if (!IsPlaceholderOem(bm)) man = bm;
                            if (!IsPlaceholderOem(bp)) mod = bp;
                            break;
                        }
                    }
                }

                // Joining with a space and trimming means one empty half leaves no stray space.
                // When both are empty, the generic custom-build label is used.
                string lm = (man + " " + mod).Trim();
                snap.ManufacturerModel = string.IsNullOrEmpty(lm) ? "PC Sobremesa / Custom Build" : lm;
            }
            catch
            {
                snap.ManufacturerModel = "PC Sobremesa / Custom Build";
            }

            // Número de serie registrado por el fabricante en la BIOS del equipo.
            // Filtramos placeholders típicos de fábrica para no mostrar basura en el informe.
            try
            {
                string sn = "";

                using (var b = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                {
                    foreach (ManagementObject bios in b.Get())
                    {
                        sn = SafeStr(bios["SerialNumber"], "").Trim();
                        break;
                    }
                }

                // A BIOS serial that is empty, whitespace or one of the listed placeholders is
                // reported with the custom-build label rather than as an empty string.
                snap.SerialNumber = IsPlaceholderOem(sn) ? "Montaje a medida (OEM)" : sn;
            }
            catch
            {
                snap.SerialNumber = "Montaje a medida (OEM)";
            }
        }

        /// <summary>
        /// Only the first Win32_Processor row is read, so on a multi-socket board CpuCores is the
        /// logical-processor count of that first socket. The catch falls back to
        /// Environment.ProcessorCount.
        /// </summary>
        private static void ScanCpu(SystemSnapshot snap)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name, NumberOfLogicalProcessors FROM Win32_Processor"))
                {
                    foreach (ManagementObject cpu in searcher.Get())
                    {
                        snap.CpuName = SafeStr(cpu["Name"], "x64 Processor").Trim();
                        snap.CpuCores = (int)SafeDouble(cpu["NumberOfLogicalProcessors"]);
                        break;
                    }
                }
            }
            catch
            {
                snap.CpuName = "Procesador x64";
                snap.CpuCores = Environment.ProcessorCount;
            }
        }

        /// <summary>
        /// The defaults are set before the try so that a WMI failure or an empty controller list
        /// still leaves a readable name, 0 GB VRAM and an empty driver version.
        /// </summary>
        private static void ScanGpu(SystemSnapshot snap)
        {
            snap.GpuName = "Adaptador gráfico estándar";
            snap.GpuVramGB = 0;
            snap.GpuDriverVersion = "";
            try
            {
                string firstName = "";
                double firstVram = -1.0;
                string firstDriver = "";

                using (var searcher = new ManagementObjectSearcher("SELECT Name, AdapterRAM, DriverVersion FROM Win32_VideoController"))
                {
                    foreach (ManagementObject g in searcher.Get())
                    {
                        string name = SafeStr(g["Name"], "").Trim();
                        if (string.IsNullOrEmpty(name)) continue;

                        // Adapters whose name contains one of these substrings may still be kept
                        // as the first fallback, but they can never replace an already chosen
                        // adapter.
                        bool looksVirtual = name.IndexOf("Microsoft Basic", StringComparison.OrdinalIgnoreCase) >= 0
                                         || name.IndexOf("Parsec", StringComparison.OrdinalIgnoreCase) >= 0
                                         || name.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0;

                        double ramBytes = SafeDouble(g["AdapterRAM"]);
                        // AdapterRAM is in bytes and is converted to binary gigabytes with one
                        // decimal, for example 4,294,967,296 bytes → 4.0 GB. A zero or unreadable
                        // value becomes 0.
                        double vram = ramBytes > 0 ? Math.Round(ramBytes / (1024.0 * 1024.0 * 1024.0), 1) : 0.0;
                        string driverVer = SafeStr(g["DriverVersion"], "").Trim();

                        // Primer adaptador se toma como fallback.
                        if (string.IsNullOrEmpty(firstName) || (!looksVirtual && vram > firstVram))
                        {
                            // Reached for the first named adapter, or for a later non-virtual one
                            // with strictly more VRAM. Example: a basic display adapter at 0 GB is
                            // taken first, then a 4 GB card replaces it, while a later virtual
                            // adapter with 8 GB would not.
                            firstName = name;
                            firstVram = vram;
                            firstDriver = driverVer;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(firstName))
                {
                    snap.GpuName = firstName;
                    // firstVram starts at −1 only to make the comparison work, so this guard
                    // stores 0 rather than a negative size.
                    snap.GpuVramGB = firstVram > 0 ? firstVram : 0;
                    snap.GpuDriverVersion = firstDriver;
                }
            }
            catch { }
        }


        /// <summary>
        /// Reports the first active physical-looking adapter that has a default gateway, then tests
        /// internet reachability separately by ping. The offline defaults are set first so that any
        /// early exit leaves a consistent "no connection" state.
        /// </summary>
        private static void ScanNetwork(SystemSnapshot snap)
        {
            snap.NetworkType = "Offline";
            snap.NetworkAdapter = "Sin conexión";
            snap.NetworkSpeedMbps = 0;
            snap.PingMs = -1;
            snap.InternetOnline = false;

            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Down, loopback and tunnel interfaces are skipped before the more expensive
                    // IP-properties call.
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                    // Description and name are lowercased and joined so that each substring filter
                    // checks both at once. A match on any listed virtual, VPN or bridge keyword
                    // skips the adapter.
                    string n = ((nic.Description ?? "") + " " + (nic.Name ?? "")).ToLowerInvariant();
                    if (n.Contains("virtual") || n.Contains("vmware") || n.Contains("vbox") ||
                        n.Contains("hyper-v") || n.Contains("vethernet") || n.Contains("wsl") ||
                        n.Contains("loopback") || n.Contains("tap-") || n.Contains("tailscale") ||
                        n.Contains("zerotier") || n.Contains("wireguard"))
                        continue;

                    // An adapter without a gateway cannot be the route out, so it is passed over
                    // even when it is up.
                    IPInterfaceProperties ipProps = nic.GetIPProperties();
                    if (ipProps == null || ipProps.GatewayAddresses == null || ipProps.GatewayAddresses.Count == 0)
                        continue;

                    bool wifi = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                                n.Contains("wi-fi") || n.Contains("wireless");
                    snap.NetworkType = wifi ? "Wi-Fi" : "Ethernet";
                    snap.NetworkAdapter = nic.Name;
                    // Speed is in bits per second; 1,000,000,000 becomes 1000 Mbps. Anything at or
                    // below 0 or above 40,000 Mbps is stored as 0.
                    int linkSpeedMbps = (int)Math.Round(nic.Speed / 1000000.0);
                    snap.NetworkSpeedMbps = (linkSpeedMbps > 0 && linkSpeedMbps <= 40000) ? linkSpeedMbps : 0; // filtro valores basura (16 zettabits/s etc.)
                    break;
                }
            }
            catch { }

            // Internet status does not depend on the adapter chosen above, so InternetOnline can
            // be true while NetworkType stays "Offline" when every adapter was filtered out.
            try
            {
                // ZALNOVAN_PING_HOST, when set, replaces both public addresses (tests and local runs).
                string pingHost = Environment.GetEnvironmentVariable("ZALNOVAN_PING_HOST");
                using (var ping = new Ping())
                {
                    PingReply reply = ping.Send(string.IsNullOrEmpty(pingHost) ? "1.1.1.1" : pingHost, 1200);
                    if (reply != null && reply.Status == IPStatus.Success)
                    {
                        snap.InternetOnline = true;
                        snap.PingMs = (int)reply.RoundtripTime;
                    }
                    else
                    {
                        // The second address is tried only after the first fails. With a 1200 ms
                        // timeout each, the check can block for roughly 2.4 seconds, and PingMs
                        // stays −1 when neither replies.
                        reply = ping.Send(string.IsNullOrEmpty(pingHost) ? "8.8.8.8" : pingHost, 1200);
                        if (reply != null && reply.Status == IPStatus.Success)
                        {
                            snap.InternetOnline = true;
                            snap.PingMs = (int)reply.RoundtripTime;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reports the hottest ACPI thermal zone in °C, or 0 when no zone gives a plausible value
        /// or the root\WMI namespace is unavailable.
        /// </summary>
        private static void ScanSystemTemperature(SystemSnapshot snap)
        {
            snap.SystemTempC = 0;
            try
            {
                var scope = new ManagementScope("\\\\.\\root\\WMI");
                scope.Connect();
                using (var searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature")))
                {
                    int maxTempC = 0;
                    foreach (ManagementObject zone in searcher.Get())
                    {
                        // CurrentTemperature is in tenths of a kelvin. Example: 3232 → 323.2 K −
                        // 273.15 = 50.05 → 50 °C. Readings at or below 2732 work out to about 0 °C
                        // or less and are ignored.
                        double k10 = SafeDouble(zone["CurrentTemperature"]);
                        if (k10 > 2732)
                        {
                            double cDouble = (k10 / 10.0) - 273.15;
                            int c = (int)Math.Round(cDouble);
                            // Only results from 16 to 114 °C are accepted, and the highest across
                            // all zones is kept.
                            if (c > 15 && c < 115 && c > maxTempC)
                                maxTempC = c;
                        }
                    }
                    snap.SystemTempC = maxTempC;
                }
            }
            catch { }
        }

        /// <summary>
        /// Lists physical disks from the Storage WMI namespace and merges in reliability counters
        /// by DeviceId. When that namespace yields nothing, it falls back to Win32_DiskDrive.
        /// </summary>
        private static void ScanPhysicalDisks(SystemSnapshot snap)
        {
            bool foundAny = false;
            try
            {
                var scope = new ManagementScope("\\\\.\\root\\Microsoft\\Windows\\Storage");
                scope.Connect();

                var tempMap = new Dictionary<string, int>();
                var wearMap = new Dictionary<string, int>();
                var hoursMap = new Dictionary<string, int>();

                // The reliability query has its own try, so a machine that refuses
                // MSFT_StorageReliabilityCounter still gets its disk list, just without
                // temperature, wear or hours.
                try
                {
                    using (var searcher = new ManagementObjectSearcher(scope,
                        new ObjectQuery("SELECT DeviceId, Temperature, Wear, PowerOnHours FROM MSFT_StorageReliabilityCounter")))
                    {
                        foreach (ManagementObject rel in searcher.Get())
                        {
                            string devId = SafeStr(rel["DeviceId"], "");
                            if (string.IsNullOrEmpty(devId)) continue;

                            // Temperatures are kept only from 6 to 99 °C. A missing value reads as
                            // 0 through SafeDouble and is dropped.
                            int temp = (int)SafeDouble(rel["Temperature"]);
                            if (temp > 5 && temp < 100) tempMap[devId] = temp;

                            // Wear is stored whenever the property exists, including a genuine 0.
                            // This is why presence is tested instead of value.
                            if (rel["Wear"] != null)
                                wearMap[devId] = (int)SafeDouble(rel["Wear"]);

                            int hours = (int)SafeDouble(rel["PowerOnHours"]);
                            if (hours > 0) hoursMap[devId] = hours;
                        }
                    }
                }
                catch { }

                // Rows are joined to the counters by the same DeviceId string; a disk without a
                // counter keeps the DiskDetail defaults for those fields.
                using (var searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT DeviceId, FriendlyName, MediaType, HealthStatus, Size FROM MSFT_PhysicalDisk")))
                {
                    foreach (ManagementObject d in searcher.Get())
                    {
                        var det = new DiskDetail();
                        string devId = SafeStr(d["DeviceId"], "");
                        det.Name = SafeStr(d["FriendlyName"], "Disco Físico");
                        int mt = (int)SafeDouble(d["MediaType"]);
                        // MSFT_PhysicalDisk media codes: 4 is shown as SSD, 3 as HDD, 5 as
                        // NVMe/SCM, and any other value, including a missing one read as 0, as the
                        // generic "Storage".
                        det.MediaType = (mt == 4) ? "SSD" : (mt == 3 ? "HDD" : (mt == 5 ? "NVMe/SCM" : "Storage"));
                        int hs = (int)SafeDouble(d["HealthStatus"]);
                        // HealthStatus 0 maps to OK and 1 to WARNING; any other number becomes
                        // CRITICAL. A missing value becomes 0 through SafeDouble and so reads as
                        // OK.
                        det.SmartStatus = (hs == 0) ? "OK" : (hs == 1 ? "WARNING" : "CRITICAL");
                        det.TotalGB = Math.Round(SafeDouble(d["Size"]) / (1024.0 * 1024.0 * 1024.0), 1);

                        // −1 marks wear as unknown, so a disk without a counter cannot be confused
                        // with one reporting 0% wear.
                        det.WearPercent = -1;
                        if (tempMap.ContainsKey(devId)) det.TemperatureC = tempMap[devId];
                        if (wearMap.ContainsKey(devId)) det.WearPercent = wearMap[devId];
                        if (hoursMap.ContainsKey(devId)) det.PowerOnHours = hoursMap[devId];

                        snap.PhysicalDisks.Add(det);
                        foundAny = true;
                    }
                }
            }
            catch { }

            // foundAny is set only when the MSFT_PhysicalDisk loop added a disk. The fallback
            // therefore runs when that namespace threw or returned no rows.
            if (!foundAny)
            {
                try
                {
                    using (var s2 = new ManagementObjectSearcher("SELECT Model, Status, Size, MediaType FROM Win32_DiskDrive"))
                    {
                        foreach (ManagementObject d in s2.Get())
                        {
                            var det = new DiskDetail();
                            det.Name = SafeStr(d["Model"], "Disco");
                            string mt = SafeStr(d["MediaType"], "");
                            // Without media codes, the type is guessed from the model name and
                            // then from the MediaType text. Fallback disks never get temperature,
                            // hours or wear.
                            det.MediaType = det.Name.IndexOf("SSD", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                           det.Name.IndexOf("NVMe", StringComparison.OrdinalIgnoreCase) >= 0
                                           ? "SSD/NVMe" : (mt.Contains("Fixed") ? "Disco Fijo" : "Drive");

                            string status = SafeStr(d["Status"], "OK").ToUpperInvariant();
                            // Win32_DiskDrive Status is compared in upper case. "OK" stays OK, any
                            // status containing "PRED" is CRITICAL, and everything else is
                            // WARNING.
                            det.SmartStatus = (status == "OK") ? "OK" : (status.Contains("PRED") ? "CRITICAL" : "WARNING");
                            det.TotalGB = Math.Round(SafeDouble(d["Size"]) / (1024.0 * 1024.0 * 1024.0), 1);
                            det.WearPercent = -1;
                            snap.PhysicalDisks.Add(det);
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Adds one DiskDetail per ready fixed drive, with free space taken as AvailableFreeSpace,
        /// the space available to the current user.
        /// </summary>
        private static void ScanVolumes(SystemSnapshot snap)
        {
            try
            {
                foreach (DriveInfo di in DriveInfo.GetDrives())
                {
                    if (di.DriveType == DriveType.Fixed && di.IsReady)
                    {
                        var det = new DiskDetail();
                        string label = string.IsNullOrEmpty(di.VolumeLabel) ? "Local" : di.VolumeLabel;
                        det.Name = di.Name.TrimEnd('\\') + " (" + label + ")";
                        det.MediaType = di.DriveFormat;
                        det.TotalGB = Math.Round(di.TotalSize / (1024.0 * 1024.0 * 1024.0), 1);
                        det.FreeGB = Math.Round(di.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0), 1);
                        // These 92% and 82% cut-offs match the volume thresholds in
                        // CalculateHealthScore. The scorer reads UsedPercent directly, though, not
                        // this SmartStatus.
                        det.SmartStatus = det.UsedPercent >= 92.0 ? "CRITICAL" : (det.UsedPercent >= 82.0 ? "WARNING" : "OK");
                        snap.Volumes.Add(det);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Presence and charge come from the first Win32_Battery row. Health is then the summed
        /// full-charge capacity over the summed design capacity from root\WMI.
        /// </summary>
        private static void ScanBattery(SystemSnapshot snap)
        {
            snap.HasBattery = false;
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT EstimatedChargeRemaining FROM Win32_Battery"))
                {
                    foreach (ManagementObject b in searcher.Get())
                    {
                        snap.HasBattery = true;
                        snap.BatteryChargePercent = (int)SafeDouble(b["EstimatedChargeRemaining"]);
                        // 100 is a preset that stays in place when capacity data is missing, so a
                        // laptop whose capacities cannot be read is never penalised for battery
                        // wear.
                        snap.BatteryHealthPercent = 100;
                        break;
                    }
                }

                if (snap.HasBattery)
                {
                    try
                    {
                        // Capacities are summed across all rows, so a machine with two packs is
                        // rated on their combined figures.
                        double designedCap = 0, fullChargedCap = 0;

                        var scope = new ManagementScope("\\\\.\\root\\WMI");
                        scope.Connect();
                        using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DesignedCapacity FROM BatteryStaticData")))
                        {
                            foreach (ManagementObject sd in searcher.Get())
                                designedCap += SafeDouble(sd["DesignedCapacity"]);
                        }

                        using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT FullChargedCapacity FROM BatteryFullChargedCapacity")))
                        {
                            foreach (ManagementObject fc in searcher.Get())
                                fullChargedCap += SafeDouble(fc["FullChargedCapacity"]);
                        }

                        if (designedCap > 0 && fullChargedCap > 0)
                        {
                            // Example: full-charge 42,000 over design 50,000 → 84%. The result is
                            // clamped to 5–100, so a pack reading above its design value shows
                            // 100.
                            int wh = (int)Math.Round((fullChargedCap / designedCap) * 100.0);
                            if (wh > 100) wh = 100;
                            if (wh < 5) wh = 5;
                            snap.BatteryHealthPercent = wh;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Both flags start false, so a probe that cannot read anything reports protection as off,
        /// which the scorer then penalises.
        /// </summary>
        private static void ScanSecurity(SystemSnapshot snap)
        {
            snap.AntivirusEnabled = false;
            snap.FirewallEnabled = false;

            try
            {
                var scope = new ManagementScope("\\\\.\\root\\SecurityCenter2");
                scope.Connect();
                using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT displayName, productState FROM AntiVirusProduct")))
                {
                    foreach (ManagementObject av in searcher.Get())
                    {
                        int state = (int)SafeDouble(av["productState"]);
                        // Any product whose productState has the 0x1000 bit set makes the flag
                        // true, and the search stops there. When the query succeeds with no such
                        // product, the flag stays false and the registry fallback is not tried.
                        bool enabled = (state & 0x1000) != 0;
                        if (enabled)
                        {
                            snap.AntivirusEnabled = true;
                            break;
                        }
                    }
                }
            }
            catch
            {
                // Reached only when the SecurityCenter2 query throws, for example on systems
                // without that namespace.
                try
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows Defender\\Real-Time Protection"))
                    {
                        if (k != null)
                        {
                            object off = k.GetValue("DisableRealtimeMonitoring");
                            snap.AntivirusEnabled = (off == null || Convert.ToInt32(off) == 0);
                        }
                        else
                        {
                            // A missing real-time protection key is treated as enabled, and so is
                            // an absent DisableRealtimeMonitoring value. Only a non-zero value
                            // marks it disabled.
                            snap.AntivirusEnabled = true;
                        }
                    }
                }
                catch { }
            }

            try
            {
                // Only the standard profile's EnableFirewall is read, and the flag is set only for
                // a value of exactly 1.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\SharedAccess\\Parameters\\FirewallPolicy\\StandardProfile"))
                {
                    if (k != null)
                    {
                        object val = k.GetValue("EnableFirewall");
                        if (val != null && Convert.ToInt32(val) == 1)
                            snap.FirewallEnabled = true;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// TpmPresent means Win32_Tpm returned at least one instance; IsEnabled_InitialValue is
        /// selected but not examined. BitLockerActive checks only the C: volume.
        /// </summary>
        private static void ScanTpmAndBitLocker(SystemSnapshot snap)
        {
            snap.TpmPresent = false;
            snap.BitLockerActive = false;

            try
            {
                var scope = new ManagementScope("\\\\.\\root\\CIMV2\\Security\\MicrosoftTpm");
                scope.Connect();
                using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT IsEnabled_InitialValue FROM Win32_Tpm")))
                {
                    // Any returned row counts, whatever its enabled state.
                    foreach (ManagementObject tpm in searcher.Get())
                    {
                        snap.TpmPresent = true;
                        break;
                    }
                }
            }
            catch { }

            try
            {
                var scope = new ManagementScope("\\\\.\\root\\CIMV2\\Security\\MicrosoftVolumeEncryption");
                scope.Connect();
                // ProtectionStatus 1 is the only value that sets BitLockerActive. A missing
                // volume, a failed namespace connection or any other status leaves it false.
                using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT ProtectionStatus FROM Win32_EncryptableVolume WHERE DriveLetter='C:'")))
                {
                    foreach (ManagementObject bl in searcher.Get())
                    {
                        int status = (int)SafeDouble(bl["ProtectionStatus"]);
                        if (status == 1)
                        {
                            snap.BitLockerActive = true;
                            break;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The WQL filter returns only devices with a non-zero configuration error. The list and
        /// count are reset first so that repeated calls on the same snapshot do not accumulate.
        /// </summary>
        private static void ScanDeviceManagerErrors(SystemSnapshot snap)
        {
            snap.DeviceErrorNames.Clear();
            snap.DeviceErrorsCount = 0;
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode != 0"))
                {
                    foreach (ManagementObject dev in searcher.Get())
                    {
                        int err = (int)SafeDouble(dev["ConfigManagerErrorCode"]);
                        // Devices reporting code 22 are neither counted nor listed.
                        if (err == 22) continue;
                        string name = SafeStr(dev["Name"], "Dispositivo desconocido").Trim();
                        // At most eight names are kept for the report, while the count covers
                        // every device. With 10 failing devices, eight appear in the finding text
                        // and the count says 10.
                        if (snap.DeviceErrorNames.Count < 8)
                            snap.DeviceErrorNames.Add(name + " (Err " + err + ")");
                        snap.DeviceErrorsCount++;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// −1 means the age is unknown, and the scorer's "&gt; 60" test never penalises it. The
        /// registry result wins, and the hotfix list is only consulted when it is missing or
        /// unparsable.
        /// </summary>
        private static void ScanWindowsUpdateRecency(SystemSnapshot snap)
        {
            snap.DaysSinceLastUpdate = -1;
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                    "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\Results\\Install"))
                {
                    if (k != null)
                    {
                        string last = SafeStr(k.GetValue("LastSuccessTime"), "");
                        DateTime dt;
                        if (!string.IsNullOrEmpty(last) && DateTime.TryParse(last, out dt))
                        {
                            // Math.Max clamps a timestamp in the future to 0 days, and the cast
                            // truncates partial days.
                            snap.DaysSinceLastUpdate = Math.Max(0, (int)(DateTime.Now - dt).TotalDays);
                            return;
                        }
                    }
                }
            }
            catch { }

            // The newest parseable InstalledOn across all hotfixes is used. WMI reports it as
            // month/day/year whatever the machine's culture, so it is parsed with the invariant
            // culture; entries it rejects are skipped.
            try
            {
                DateTime newest = DateTime.MinValue;
                using (var searcher = new ManagementObjectSearcher("SELECT InstalledOn FROM Win32_QuickFixEngineering"))
                {
                    foreach (ManagementObject hf in searcher.Get())
                    {
                        string raw = SafeStr(hf["InstalledOn"], "");
                        DateTime dt;
                        if (!string.IsNullOrEmpty(raw) && DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
                        {
                            if (dt > newest) newest = dt;
                        }
                    }
                }
                if (newest > DateTime.MinValue)
                    snap.DaysSinceLastUpdate = Math.Max(0, (int)(DateTime.Now - newest).TotalDays);
            }
            catch { }
        }

        /// <summary>
        /// Collects startup entries from three Run keys and two Startup folders into StartupItems,
        /// de-duplicated by name without regard to case. It then sorts both lists and sets the
        /// count from the distinct names.
        /// </summary>
        private static void ScanStartupApps(SystemSnapshot snap)
        {
            // A shared set across all five sources means the first source that declares a name
            // wins: HKCU, then HKLM, then HKLM 32-bit, then the user folder, then the common
            // folder. Later duplicates are not listed, and their Scope is never recorded.
            var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            snap.StartupItems.Clear();

            ReadRunKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", "HKCU", "Usuario (HKCU)", seenNames, snap.StartupItems);
            ReadRunKey(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run", "HKLM", "Sistema (HKLM)", seenNames, snap.StartupItems);
            ReadRunKey(Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "HKLM32", "Sistema x86 (HKLM)", seenNames, snap.StartupItems);

            ReadStartupFolder(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "FOLDER_USER", "Carpeta Inicio", seenNames, snap.StartupItems);
            ReadStartupFolder(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "FOLDER_COMMON", "Inicio Común", seenNames, snap.StartupItems);

            // StartupAppNames is appended to without being cleared here, while StartupItems was
            // cleared above.
            snap.StartupAppNames.AddRange(seenNames);
            snap.StartupAppNames.Sort();
            
            snap.StartupItems.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            // The count is the number of names in StartupAppNames, which the scorer compares
            // against 8 and 12.
            snap.StartupAppsCount = snap.StartupAppNames.Count;
        }

        /// <summary>
        /// scope is the code that DisableStartupItem later switches on, and locLabel is the display
        /// text. A missing key is simply skipped, and any registry error ends this source silently.
        /// </summary>
        private static void ReadRunKey(RegistryKey root, string subKeyPath, string scope, string locLabel, HashSet<string> target, List<StartupItem> items)
        {
            try
            {
                using (RegistryKey k = root.OpenSubKey(subKeyPath))
                {
                    if (k == null) return;
                    foreach (string valueName in k.GetValueNames())
                    {
                        if (!string.IsNullOrWhiteSpace(valueName))
                        {
                            string clean = valueName.Trim();
                            // HashSet.Add returns false for a name already seen in an earlier
                            // source, so the item is created only for first occurrences. The
                            // command is read only for those.
                            if (target.Add(clean))
                            {
                                string commandVal = SafeStr(k.GetValue(valueName), "");
                                items.Add(new StartupItem {
                                    Name = clean,
                                    Command = commandVal,
                                    Scope = scope,
                                    LocationLabel = locLabel
                                });
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Each non-hidden file's name without its extension becomes the entry name. Command holds
        /// the full file path, which is what DisableStartupItem deletes.
        /// </summary>
        private static void ReadStartupFolder(string folder, string scope, string locLabel, HashSet<string> target, List<StartupItem> items)
        {
            try
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
                foreach (string file in Directory.GetFiles(folder))
                {
                    string fileName = Path.GetFileName(file);
                    if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // A shortcut and a Run value with the same base name collapse into one entry,
                    // and whichever source came first keeps it.
                    string clean = Path.GetFileNameWithoutExtension(file);
                    if (target.Add(clean))
                    {
                        items.Add(new StartupItem {
                            Name = clean,
                            Command = file,
                            Scope = scope,
                            LocationLabel = locLabel
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes the entry from the place named by item.Scope. It returns true only when a value
        /// or file was actually deleted. A missing value, a missing file or an unknown Scope
        /// returns false with an empty errorMsg, and access errors report "NEEDS_ADMIN".
        /// </summary>
        public static bool DisableStartupItem(StartupItem item, out string errorMsg)
        {
            errorMsg = "";
            if (item == null) return false;
            try
            {
                // Each branch opens the same key path that ReadRunKey used for that scope, this
                // time writable. The HKLM branches generally need an elevated process.
                if (item.Scope == "HKCU")
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    {
                        if (k != null && k.GetValue(item.Name) != null)
                        {
                            k.DeleteValue(item.Name, false);
                            return true;
                        }
                    }
                }
                else if (item.Scope == "HKLM")
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    {
                        if (k != null && k.GetValue(item.Name) != null)
                        {
                            k.DeleteValue(item.Name, false);
                            return true;
                        }
                    }
                }
                else if (item.Scope == "HKLM32")
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", true))
                    {
                        if (k != null && k.GetValue(item.Name) != null)
                        {
                            k.DeleteValue(item.Name, false);
                            return true;
                        }
                    }
                }
                else if (item.Scope == "FOLDER_USER" || item.Scope == "FOLDER_COMMON")
                {
                    // Folder entries are removed by deleting the file recorded in Command, so it
                    // must still be the full path captured by ReadStartupFolder.
                    if (!string.IsNullOrEmpty(item.Command) && File.Exists(item.Command))
                    {
                        File.Delete(item.Command);
                        return true;
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Access problems are reported as the fixed code "NEEDS_ADMIN" rather than as the
                // exception text, so callers can tell them apart from other failures.
                errorMsg = "NEEDS_ADMIN";
                return false;
            }
            catch (System.Security.SecurityException)
            {
                errorMsg = "NEEDS_ADMIN";
                return false;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
            // Reached when the target was not found or the Scope matched no branch.
            return false;
        }

        // ---- Recopila todas las rutas existentes de cachés de navegadores (Chrome, Edge, Brave,
        // Opera, Firefox) para no duplicar la lógica entre métricas y limpieza ----
        private static List<string> GetBrowserCacheDirs()
        {
            // Returns only cache directories that exist at call time. Both ScanBrowserCacheSize
            // and CleanTempFilesSafe rely on that, so the size reported and the folders cleaned
            // come from the same list.
            var result = new List<string>();
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(local)) return result;

            string[] chromiumRoots = {
                Path.Combine(local, @"Google\Chrome\User Data"),
                Path.Combine(local, @"Microsoft\Edge\User Data"),
                Path.Combine(local, @"BraveSoftware\Brave-Browser\User Data"),
                Path.Combine(local, @"Opera Software\Opera Stable")
            };

            foreach (string root in chromiumRoots)
            {
                try
                {
                    if (!Directory.Exists(root)) continue;

                    var profileDirs = new List<string>();
                    // Chromium-style browsers keep the first profile in "Default" and further
                    // profiles in "Profile N" folders. Both patterns are collected.
                    string defaultProfile = Path.Combine(root, "Default");
                    if (Directory.Exists(defaultProfile)) profileDirs.Add(defaultProfile);

                    foreach (string pr in Directory.GetDirectories(root, "Profile *"))
                        profileDirs.Add(pr);

                    // Opera Stable keeps cache folders directly under its root, so the root itself
                    // is also treated as a profile.
                    if (root.Contains("Opera")) profileDirs.Add(root);

                    foreach (string prof in profileDirs)
                    {
                        // Each existing candidate is added on its own, except "Cache" when its
                        // "Cache_Data" child is already listed, so those files are not counted
                        // twice.
                        string[] cachePaths = {
                            Path.Combine(prof, @"Cache\Cache_Data"),
                            Path.Combine(prof, "Cache"),
                            Path.Combine(prof, "Code Cache"),
                            Path.Combine(prof, "GPUCache")
                        };
                        foreach (string cp in cachePaths)
                        {
                            if (Directory.Exists(cp) && !result.Contains(Path.Combine(cp, "Cache_Data"))) result.Add(cp);
                        }
                    }
                }
                catch { }
            }

            try
            {
                string ffProfilesDir = Path.Combine(local, @"Mozilla\Firefox\Profiles");
                if (Directory.Exists(ffProfilesDir))
                {
                    foreach (string prof in Directory.GetDirectories(ffProfilesDir))
                    {
                        string cache2 = Path.Combine(prof, "cache2");
                        if (Directory.Exists(cache2)) result.Add(cache2);
                    }
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// One file counter is shared across every cache directory. Once 8000 files have been
        /// walked, the remaining directories add nothing.
        /// </summary>
        private static void ScanBrowserCacheSize(SystemSnapshot snap)
        {
            long totalBytes = 0;
            int filesWalked = 0;
            foreach (string dir in GetBrowserCacheDirs())
            {
                AccumulateDirSize(dir, ref totalBytes, ref filesWalked, 0);
            }
            snap.BrowserCacheSizeMB = Math.Round(totalBytes / (1024.0 * 1024.0), 1);
        }

        /// <summary>
        /// Measures only the current user's temp folder, while CleanTempFilesSafe also cleans the
        /// Windows Temp folder.
        /// </summary>
        private static void ScanTempSize(SystemSnapshot snap)
        {
            long totalBytes = 0;
            int filesWalked = 0;
            try
            {
                string tempFolder = Path.GetTempPath();
                AccumulateDirSize(tempFolder, ref totalBytes, ref filesWalked, 0);
            }
            catch { }
            snap.TempFolderSizeMB = Math.Round(totalBytes / (1024.0 * 1024.0), 1);
        }

        // Recorre un directorio acumulando el tamaño total de sus ficheros, con un límite de profundidad
        // y un tope de ficheros contados para no eternizar el escaneo en discos muy llenos.
        private static void AccumulateDirSize(string dir, ref long totalBytes, ref int count, int depth)
        {
            // Depth 0 is the starting folder, so at most four levels are read. count is shared by
            // reference across the whole recursion and with the caller.
            if (depth > 3 || count > 8000) return;
            try
            {
                foreach (string f in Directory.GetFiles(dir))
                {
                    count++;
                    // The counter is increased before the size is added, so the 8001st file stops
                    // the walk without being counted in totalBytes. Unreadable files and folders
                    // are skipped.
                    if (count > 8000) return;
                    try { totalBytes += new FileInfo(f).Length; } catch { }
                }
                foreach (string d in Directory.GetDirectories(dir))
                    AccumulateDirSize(d, ref totalBytes, ref count, depth + 1);
            }
            catch { }
        }

        /// <summary>
        /// Counts Error entries from the System log in the last seven days whose source contains
        /// one of the listed substrings. The walk runs from newest to oldest.
        /// </summary>
        private static void ScanRecentCriticalEvents(SystemSnapshot snap)
        {
            int criticalCount = 0;
            try
            {
                DateTime cutoff = DateTime.Now.AddDays(-7);
                using (var log = new System.Diagnostics.EventLog("System"))
                {
                    int total = log.Entries.Count;
                    int checkedEntries = 0;
                    // At most 1500 entries are examined, starting from the highest index. With
                    // more than 1500 entries in the window, the count covers only the most recent
                    // 1500.
                    for (int i = total - 1; i >= 0 && checkedEntries < 1500; i--)
                    {
                        checkedEntries++;
                        var entry = log.Entries[i];
                        // Entries are in chronological order, so the first entry older than the
                        // cutoff ends the loop.
                        if (entry.TimeGenerated < cutoff) break;
                        if (entry.EntryType == System.Diagnostics.EventLogEntryType.Error)
                        {
                            string src = entry.Source ?? "";
                            // The substring tests ignore case and match anywhere in the source
                            // name, so any source containing "disk" is counted.
                            if (src.IndexOf("Kernel-Power", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                src.IndexOf("Disk", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                src.IndexOf("Ntfs", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                src.IndexOf("BugCheck", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                src.IndexOf("volmgr", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                criticalCount++;
                            }
                        }
                    }
                }
            }
            catch { }
            snap.CriticalEventsLast7Days = criticalCount;
        }

        /// <summary>
        /// Starts from 100 and subtracts a fixed penalty per condition, adding a finding for most
        /// of them. Findings are cleared first, so recalculating an existing snapshot does not
        /// duplicate them. Example: one volume 85% full (−7), antivirus off (−18) and 14 startup
        /// apps (−8) give 67.
        /// </summary>
        public static void CalculateHealthScore(SystemSnapshot snap, string lang)
        {
            int score = 100;
            snap.Findings.Clear();

            // Each disk is penalised on its own, so two CRITICAL disks cost 70 points.
            foreach (var d in snap.PhysicalDisks)
            {
                if (d.SmartStatus == "CRITICAL")
                {
                    score -= 35;
                    snap.Findings.Add(I18n.T(lang,
                        "ALERTA CRÍTICA: El disco '" + d.Name + "' presenta fallos SMART. Riesgo de pérdida de datos.",
                        "CRITICAL ALERT: Disk '" + d.Name + "' reports SMART failure. Data loss risk."));
                }
                else if (d.SmartStatus == "WARNING")
                {
                    score -= 15;
                    snap.Findings.Add(I18n.T(lang,
                        "Aviso en disco '" + d.Name + "': salud SMART degradada.",
                        "Disk warning on '" + d.Name + "': degraded SMART status."));
                }
            }

            // Volume thresholds are read from UsedPercent again here, so a change to the 92/82
            // limits must be made in both places.
            foreach (var v in snap.Volumes)
            {
                if (v.UsedPercent >= 92.0)
                {
                    score -= 15;
                    snap.Findings.Add(I18n.T(lang,
                        "Espacio crítico en unidad " + v.Name + " (" + v.FreeGB + " GB libres).",
                        "Critical low space on volume " + v.Name + " (" + v.FreeGB + " GB free)."));
                }
                else if (v.UsedPercent >= 82.0)
                {
                    score -= 7;
                    snap.Findings.Add(I18n.T(lang,
                        "Unidad " + v.Name + " con más del 82% ocupado (" + v.FreeGB + " GB libres).",
                        "Volume " + v.Name + " is over 82% full (" + v.FreeGB + " GB free)."));
                }
            }

            if (!snap.AntivirusEnabled)
            {
                score -= 18;
                snap.Findings.Add(I18n.T(lang,
                    "Protección antivirus en tiempo real desactivada o no detectada.",
                    "Real-time Antivirus protection is disabled or not detected."));
            }

            if (!snap.FirewallEnabled)
            {
                score -= 10;
                snap.Findings.Add(I18n.T(lang,
                    "Firewall de Windows desactivado.",
                    "Windows Firewall is disabled."));
            }

            // More than 12 entries costs 8 and adds a finding; 9 to 12 costs 4 silently.
            if (snap.StartupAppsCount > 12)
            {
                score -= 8;
                snap.Findings.Add(I18n.T(lang,
                    "Exceso de programas en el arranque (" + snap.StartupAppsCount + " apps ralentizando el inicio).",
                    "High startup load (" + snap.StartupAppsCount + " apps slowing boot time)."));
            }
            else if (snap.StartupAppsCount > 8)
            {
                // This is the one penalty without a finding. A machine whose only issue is 10
                // startup entries scores 96 and still gets the "optimal" message below.
                score -= 4;
            }

            if (snap.TempFolderSizeMB > 2048.0)
            {
                score -= 6;
                snap.Findings.Add(I18n.T(lang,
                    "Acumulación elevada de archivos temporales (" + Math.Round(snap.TempFolderSizeMB / 1024.0, 1) + " GB).",
                    "Large temporary files accumulation (" + Math.Round(snap.TempFolderSizeMB / 1024.0, 1) + " GB)."));
            }

            if (snap.HasBattery && snap.BatteryHealthPercent < 65)
            {
                score -= 10;
                snap.Findings.Add(I18n.T(lang,
                    "Batería desgastada (salud actual al " + snap.BatteryHealthPercent + "% de su capacidad original).",
                    "Worn battery (current health at " + snap.BatteryHealthPercent + "% of design capacity)."));
            }

            if (snap.CriticalEventsLast7Days >= 3)
            {
                score -= 10;
                snap.Findings.Add(I18n.T(lang,
                    "Se detectaron " + snap.CriticalEventsLast7Days + " eventos críticos del sistema/apagados forzados en los últimos 7 días.",
                    "Detected " + snap.CriticalEventsLast7Days + " critical system/power events in the last 7 days."));
            }

            // The TotalRamGB > 0 guard keeps a failed memory probe, which leaves 0, from being
            // reported as low RAM. Example: 7.9 GB passes the threshold, 3.9 GB costs 5.
            if (snap.TotalRamGB > 0 && snap.TotalRamGB < 7.5)
            {
                score -= 5;
                snap.Findings.Add(I18n.T(lang,
                    "Memoria RAM total limitada (" + snap.TotalRamGB + " GB). Recomendable ampliar a 16 GB.",
                    "Limited total RAM (" + snap.TotalRamGB + " GB). Upgrade to 16 GB recommended."));
            }

            if (snap.DeviceErrorsCount > 0)
            {
                // Four points per device, capped at 12. Example: 2 devices cost 8, 5 devices cost
                // min(12, 20) = 12.
                int penalty = Math.Min(12, snap.DeviceErrorsCount * 4);
                score -= penalty;
                string devList = string.Join(", ", snap.DeviceErrorNames);
                snap.Findings.Add(I18n.T(lang,
                    "Detectados " + snap.DeviceErrorsCount + " error(es) de driver/dispositivo: " + devList,
                    "Detected " + snap.DeviceErrorsCount + " driver/device error(s): " + devList));
            }

            // The unknown value −1 never passes this test.
            if (snap.DaysSinceLastUpdate > 60)
            {
                score -= 4;
                snap.Findings.Add(I18n.T(lang,
                    "Última actualización de Windows instalada hace " + snap.DaysSinceLastUpdate + " días. Se recomienda revisar Windows Update.",
                    "Last Windows Update installed " + snap.DaysSinceLastUpdate + " days ago. Windows Update check recommended."));
            }

            // The positive message is added only when no other finding was produced, regardless of
            // the score.
            if (snap.Findings.Count == 0)
            {
                snap.Findings.Add(I18n.T(lang,
                    "Todos los indicadores principales de hardware, almacenamiento y seguridad están en estado óptimo.",
                    "All core hardware, storage, and security indicators are in optimal condition."));
            }

            // The floor of 15 keeps a machine with many failures from reaching zero or a negative
            // score. Example: two failing disks and antivirus off give 100 − 70 − 18 = 12, stored
            // as 15.
            if (score < 15) score = 15;
            if (score > 100) score = 100;
            snap.HealthScore = score;
        }

        /// <summary>
        /// The folder sits under the executable's base directory and is created on first use.
        /// Writing there needs write access to the application folder.
        /// </summary>
        public static string GetSnapshotsDir()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string dir = Path.Combine(root, "snapshots");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }

        public static string GetBeforeSnapshotPath()
        {
            // Characters invalid in file names are replaced by '_', giving one
            // "before_<machine>.json" per machine name. Each save of the before snapshot
            // overwrites the previous one.
            string cleanName = Environment.MachineName;
            foreach (char c in Path.GetInvalidFileNameChars()) cleanName = cleanName.Replace(c, '_');
            return Path.Combine(GetSnapshotsDir(), "before_" + cleanName + ".json");
        }

        /// <summary>
        /// Serialises every public property with JavaScriptSerializer and writes UTF-8, replacing
        /// any existing file. Exceptions are left to the caller.
        /// </summary>
        public static void SaveSnapshot(SystemSnapshot snap, string path)
        {
            var ser = new JavaScriptSerializer();
            string json = ser.Serialize(snap);
            File.WriteAllText(path, json, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Returns null only when the file does not exist. Read and deserialisation errors
        /// propagate, which LoadHistoryList catches per file.
        /// </summary>
        public static SystemSnapshot LoadSnapshot(string path)
        {
            if (!File.Exists(path)) return null;
            JavaScriptSerializer ser = new JavaScriptSerializer();
            string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
            return ser.Deserialize<SystemSnapshot>(json);
        }

        // ---- Historial completo de análisis. Cada Analizar/Sesión como después añaden
        // un fichero en esta carpeta, una serie cronológica de cada host.
        public static string GetHistoryDir()
        {
            // Like GetSnapshotsDir, this creates its folder under the base directory on demand.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string dir = Path.Combine(root, "history");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }

        // Guarda el snapshot en la carpeta history/ usando fecha+hostname+score en el nombre,
        // de tal forma que se ordenen cronológicamente de forma natural al listar.
        public static string SaveToHistory(SystemSnapshot snap)
        {
            if (snap == null) return "";
            string cleanName = snap.ComputerName ?? "PC";
            foreach (char c in Path.GetInvalidFileNameChars()) cleanName = cleanName.Replace(c, '_');
            // The yyyyMMdd_HHmmss prefix makes ordinal file-name order equal chronological order,
            // which LoadHistoryList depends on. Two saves for the same host and score within one
            // second write to the same file.
            string fileName = snap.Timestamp.ToString("yyyyMMdd_HHmmss") + "_" + cleanName + "_" + snap.HealthScore + ".json";
            string path = Path.Combine(GetHistoryDir(), fileName);
            SaveSnapshot(snap, path);
            return path;
        }

        // Carga los snapshots del historial ordenados del más reciente al más antiguo
        public static List<Tuple<string, SystemSnapshot>> LoadHistoryList()
        {
            // Returns path and snapshot pairs, newest first, at most 50. Unreadable or corrupt
            // files are skipped, and any directory error yields an empty list.
            var result = new List<Tuple<string, SystemSnapshot>>();
            try
            {
                string dir = GetHistoryDir();
                string[] files = Directory.GetFiles(dir, "*.json");
                // Sorting ascending and then reversing gives newest-first order, thanks to the
                // timestamp prefix.
                Array.Sort(files);
                Array.Reverse(files);
                foreach (string f in files)
                {
                    // The limit applies to snapshots actually loaded, so skipped corrupt files do
                    // not use up any of the 50 places.
                    if (result.Count >= 50) break;
                    try
                    {
                        SystemSnapshot s = LoadSnapshot(f);
                        if (s != null) result.Add(Tuple.Create(f, s));
                    }
                    catch { }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Settings live beside the executable as a single JSON file.
        /// </summary>
        public static string GetSettingsPath()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(root, "fenridex_settings.json");
        }

        public static void SaveSettings(ShopSettings settings)
        {
            var ser = new JavaScriptSerializer();
            File.WriteAllText(GetSettingsPath(), ser.Serialize(settings), System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// A missing file or any read or parse error yields a new ShopSettings with its defaults,
        /// so callers always get an object. SaveSettings, by contrast, lets write errors propagate.
        /// </summary>
        public static ShopSettings LoadSettings()
        {
            try
            {
                string path = GetSettingsPath();
                if (File.Exists(path))
                {
                    var ser = new JavaScriptSerializer();
                    return ser.Deserialize<ShopSettings>(File.ReadAllText(path, System.Text.Encoding.UTF8));
                }
            }
            catch { }
            return new ShopSettings();
        }

        // Limpieza SEGURA de archivos temporales del sistema y, opcionalmente, de los cachés de navegadores.
        // No toca historiales, cookies, contraseñas, datos de documentos ni ningún archivo del SO.
        // Devuelve MB totales liberados y número de archivos eliminados.
        public static Tuple<double, int> CleanTempFilesSafe(bool includeBrowserCache)
        {
            // Deletes files from the user temp folder and the Windows Temp folder, plus browser
            // caches when asked. The return holds freed megabytes rounded to one decimal and the
            // count of files actually deleted.
            long freedBytes = 0;
            int deletedFiles = 0;

            var tempDirs = new List<string>();
            // Each folder is added in its own try, so failing to resolve one still lets the other
            // be cleaned.
            try { tempDirs.Add(Path.GetTempPath()); } catch { }
            try
            {
                string winTemp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
                if (Directory.Exists(winTemp)) tempDirs.Add(winTemp);
            }
            catch { }

            // skipRecent is true for temp folders, so files written within the last five minutes
            // are kept.
            foreach (string d in tempDirs)
                CleanDirectorySafe(d, ref freedBytes, ref deletedFiles, 0, true);

            // Cache folders are cleaned without the recent-file guard; files locked by a running
            // browser fail to delete and are skipped.
            if (includeBrowserCache)
            {
                foreach (string d in GetBrowserCacheDirs())
                    CleanDirectorySafe(d, ref freedBytes, ref deletedFiles, 0, false);
            }

            // Example: 157,286,400 bytes freed → 150.0 MB.
            return Tuple.Create(Math.Round(freedBytes / (1024.0 * 1024.0), 1), deletedFiles);
        }

        // Borra ficheros de un directorio ignorando archivos recientes (skipRecent) para no romper procesos
        // que estén escribiendo aún en TEMP mientras limpiamos. Recursivo con profundidad acotada.
        private static void CleanDirectorySafe(string dir, ref long freedBytes, ref int deletedFiles, int depth, bool skipRecent)
        {
            // The same depth rule as AccumulateDirSize applies: files below the fourth level are
            // left alone, and so are the folders holding them.
            if (depth > 3 || string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            try
            {
                foreach (string file in Directory.GetFiles(dir))
                {
                    try
                    {
                        var fi = new FileInfo(file);
                        if (skipRecent)
                        {
                            // The age is taken from LastWriteTime against local time. A file
                            // modified 4 minutes ago is kept, one modified 6 minutes ago is
                            // deleted.
                            if ((DateTime.Now - fi.LastWriteTime).TotalMinutes < 5) continue;
                        }
                        // The length is read before deletion and added only after Delete succeeds,
                        // so locked or protected files do not inflate the totals.
                        long len = fi.Length;
                        fi.Delete();
                        freedBytes += len;
                        deletedFiles++;
                    }
                    catch { }
                }
                // Each subfolder is cleaned first. It is then removed non-recursively only if it
                // has become completely empty, so folders still holding skipped files stay.
                foreach (string sub in Directory.GetDirectories(dir))
                {
                    CleanDirectorySafe(sub, ref freedBytes, ref deletedFiles, depth + 1, skipRecent);
                    try
                    {
                        if (Directory.GetFiles(sub).Length == 0 && Directory.GetDirectories(sub).Length == 0)
                            Directory.Delete(sub, false);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Converts a WMI or registry value to text, returning the fallback only for null. An empty
        /// string passes through unchanged.
        /// </summary>
        private static string SafeStr(object o, string fallback)
        {
            return (o != null) ? o.ToString() : fallback;
        }

        /// <summary>
        /// Parses the value's text with double.TryParse. Null or non-numeric input returns 0, so
        /// callers cannot tell a missing value from a real zero and treat 0 as "unknown" where that
        /// matters.
        /// </summary>
        private static double SafeDouble(object o)
        {
            if (o == null) return 0;
            double val;
            if (double.TryParse(o.ToString(), out val)) return val;
            return 0;
        }
    }
}
