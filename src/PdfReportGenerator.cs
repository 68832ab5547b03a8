/*
 * Builds a single A4 PDF report by hand, without a PDF library. Generate moves a top-down layout
 * cursor (cardY) through the header, hardware and health cards, the optional before/after card,
 * storage, four status tiles, findings and two notes boxes. Each drawing helper appends raw
 * content-stream operators to one shared StringBuilder and turns top-based y values into PDF's
 * bottom-up coordinates. Colours come from a PdfPalette as '#RRGGBB' strings that become RGB
 * operands. Once the content string is complete, WritePdfDocument wraps it, two built-in fonts and
 * an optional JPEG logo in numbered objects with a byte-offset cross-reference table.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace ZalnoVan
{
    public static class PdfReportGenerator
    {
        /// <summary>
        /// Page size in PDF points, where 595.28 by 841.89 is A4. Every helper subtracts from PageH
        /// to turn a top-based y into PDF's bottom-based y.
        /// </summary>
        private const double PageW = 595.28;
        private const double PageH = 841.89;
        /// <summary>
        /// Left and right inset. contentWidth in Generate is PageW - 2 * Margin = 527.28, and most
        /// cards span exactly that width.
        /// </summary>
        private const double Margin = 34.0;

        /// <summary>
        /// One theme's colours, each a '#RRGGBB' string passed to HexToRgbPdf; a string of any
        /// other length draws as black. The header's text and badge colours are fixed literals in
        /// Generate, so they do not follow the theme.
        /// </summary>
        private class PdfPalette
        {
            /// <summary>
            /// Decides whether Generate paints a full-page PageBg fill. When false, no page fill is
            /// drawn and PageBg is never read.
            /// </summary>
            public bool IsDark;
            public string PageBg;
            public string HeaderBg;
            public string HeaderRule;
            public string AccentSteel;
            public string AccentHeading;
            public string CardBg;
            public string CardAltBg;
            public string CardBorder;
            public string Divider;
            public string TextPrimary;
            public string TextSecondary;
            public string TextMuted;
            public string PillBg;
            public string PillBorder;
            public string BarTrack;
            public string BarNormal;
            /// <summary>
            /// Also serves as the warning colour for health-pill text and SMART borders and labels,
            /// not only for usage bars.
            /// </summary>
            public string BarCritical;
        }

        /// <summary>
        /// Builds a fresh palette on every call, choosing the dark theme when dark is true.
        /// </summary>
        private static PdfPalette GetPalette(bool dark)
        {
            if (dark)
            {
                return new PdfPalette
                {
                    IsDark = true,
                    PageBg = "#111316",
                    HeaderBg = "#0D0F12",
                    HeaderRule = "#2C3844",
                    AccentSteel = "#6B93B5",
                    AccentHeading = "#86A7C4",
                    CardBg = "#16191E",
                    CardAltBg = "#181C22",
                    CardBorder = "#252A32",
                    Divider = "#232830",
                    TextPrimary = "#ECEBE6",
                    TextSecondary = "#949BA6",
                    TextMuted = "#686F7A",
                    PillBg = "#1E242C",
                    PillBorder = "#33414F",
                    BarTrack = "#222730",
                    BarNormal = "#6B93B5",
                    BarCritical = "#B86B6B"
                };
            }
            else
            {
                return new PdfPalette
                {
                    IsDark = false,
                    PageBg = "#FFFFFF",
                    HeaderBg = "#131519",
                    HeaderRule = "#6B93B5",
                    AccentSteel = "#6B93B5",
                    AccentHeading = "#3D5E7A",
                    CardBg = "#FFFFFF",
                    CardAltBg = "#F8F9FA",
                    CardBorder = "#DCDFE4",
                    Divider = "#E6E9ED",
                    TextPrimary = "#16181D",
                    TextSecondary = "#555C68",
                    TextMuted = "#7A828E",
                    PillBg = "#F1F4F8",
                    PillBorder = "#CBD5E1",
                    BarTrack = "#E5E8EC",
                    BarNormal = "#527898",
                    BarCritical = "#B85C5C"
                };
            }
        }

        /// <summary>
        /// Lays out the whole report and writes it to outputPath. current is required and a null
        /// settings is replaced with a new ShopSettings. before is used only when the paid edition
        /// is unlocked. Drawing order matters because PDF paints later operators over earlier ones,
        /// so fills are emitted before the text that sits on them.
        /// </summary>
        public static void Generate(string outputPath, SystemSnapshot current, SystemSnapshot before, ShopSettings settings)
        {
            if (current == null) throw new ArgumentNullException("current");
            if (settings == null) settings = new ShopSettings();

            // Language falls back to "ES" when it is unset. Every label below passes a Spanish
            // string and an English string to I18n.T.
            string lang = settings.Language ?? "ES";
            bool isPro = settings.IsProUnlocked;
            // The comparison card and the health delta need both the paid edition and a before
            // snapshot. Without either, the health card shows uptime instead.
            bool showComparison = isPro && before != null;
            var pal = GetPalette(settings.PdfDarkMode);

            byte[] logoJpeg = null;
            int logoW = 0, logoH = 0;
            // The logo is loaded only in the paid edition and only when the file exists. A load
            // failure leaves logoJpeg null, and the drawn monogram badge is used instead.
            if (isPro && !string.IsNullOrWhiteSpace(settings.LogoPath) && File.Exists(settings.LogoPath))
            {
                // RGB 19, 21, 25 equals the '#131519' fill drawn behind the logo. Transparent
                // pixels are flattened onto this matte because JPEG has no alpha, so they blend
                // into the frame.
                Color logoPdfMatte = Color.FromArgb(19, 21, 25);
                TryPrepareLogoJpeg(settings.LogoPath, logoPdfMatte, out logoJpeg, out logoW, out logoH);
            }

            // Shared content-stream buffer. Every Draw and Fill helper appends to it, and it is
            // written out as object 6 at the end.
            StringBuilder p = new StringBuilder();
            double contentWidth = PageW - (Margin * 2);

            // Painted first so every later card and line of text lands on top of it.
            if (pal.IsDark)
            {
                FillRect(p, 0, 0, PageW, PageH, pal.PageBg);
            }

            // The header band covers 0 to 94 from the top, with a 1.5-point rule under it. The
            // content cursor later starts at 111, below both.
            FillRect(p, 0, 0, PageW, 94, pal.HeaderBg);
            FillRect(p, 0, 94, PageW, 1.5, pal.HeaderRule);

            double brandX = Margin;
            if (logoJpeg != null && logoW > 0 && logoH > 0)
            {
                // Scales the logo to fit a 106x52 box while keeping its aspect ratio. For a
                // 400x200 logo, scale = min(0.265, 0.26) = 0.26, so the image is 104x52 and the
                // frame is 112x60 with a 4-point inset. The text then starts at brandX = 34 + 104
                // + 18 = 156.
                double boxW = 106, boxH = 52;
                double scale = Math.Min(boxW / logoW, boxH / logoH);
                double imgW = logoW * scale;
                double imgH = logoH * scale;
                FillAndStrokeRect(p, Margin, 18, imgW + 8, imgH + 8, "#131519", "#3C5266");
                DrawImage(p, "ImLogo", Margin + 4, 22, imgW, imgH);
                brandX = Margin + imgW + 18;
            }
            else
            {
                // With no logo, draws a fixed badge 58 points wide from two rounded squares,
                // glyphs and an underline, and starts the shop text 72 points right of the margin.
                DrawRoundedRect(p, Margin, 17, 58, 58, 12, "#131519", "#252A32", 0.6);
                DrawRoundedRect(p, Margin + 3.5, 20.5, 51, 51, 9.5, null, "#3C5266", 1.2);
                DrawTextRight(p, Margin + 48.5, 32.5, 9.5, true, "#6B93B5", "14");
                DrawText(p, Margin + 14, 57, 26.5, true, "#6B93B5", "S");
                DrawText(p, Margin + 32.8, 57, 26.5, true, "#EFECE6", "i");
                DrawRoundedRect(p, Margin + 11, 64.5, 36, 2.4, 1.2, "#6B93B5", null, 0);
                brandX = Margin + 72;
            }

            // The shop name replaces the free-edition title only in the paid edition and only when
            // it is not blank. Truncate keeps it to 34 characters, counting the ellipsis.
            string displayName = isPro && !string.IsNullOrWhiteSpace(settings.ShopName) ? settings.ShopName.Trim() : "ZalnoVan — Free Edition";
            DrawText(p, brandX, 35, 14.5, true, "#EFECE6", Truncate(displayName, 34));

            string displayContact = isPro ? (settings.ContactInfo ?? "") : I18n.T(lang, "Versión Gratuita — Activa ZalnoVan PRO para Marca Blanca", "Free Edition — Activate ZalnoVan PRO for White-Label Branding");
            DrawText(p, brandX, 53, 9.0, false, "#989EA8", Truncate(displayContact, 66));

            // In the paid edition an empty address line is skipped; the free edition always shows
            // a fixed line.
            string displayAddress = isPro ? (settings.WebsiteOrAddress ?? "") : "Northwind Labs  |  diagnostics.example";
            if (!string.IsNullOrWhiteSpace(displayAddress))
            {
                DrawText(p, brandX, 68, 8.6, false, "#6B93B5", Truncate(displayAddress, 66));
            }

            string reportTitle = I18n.T(lang, "INFORME DE DIAGNÓSTICO", "SYSTEM DIAGNOSTIC REPORT");
            DrawTextRight(p, PageW - Margin, 35, 9.8, true, "#86A7C4", reportTitle);
            // The reference is built from the snapshot timestamp to the minute, so reports from
            // the same snapshot carry the same REF.
            string refText = "REF: #SI14-" + current.Timestamp.ToString("yyyyMMdd-HHmm");
            DrawTextRight(p, PageW - Margin, 52, 8.4, false, "#989EA8", refText);
            DrawTextRight(p, PageW - Margin, 67, 8.4, false, "#686F7A", current.Timestamp.ToString("dd/MM/yyyy HH:mm"));

            // cardY is the top of the next section, measured down from the page top. Each section
            // adds its own height plus an 11-point gap.
            double cardY = 111;
            // The free-edition banner takes 23 points plus an 8-point gap, which pushes every
            // later section 31 points down.
            if (!isPro)
            {
                FillAndStrokeRect(p, Margin, cardY, contentWidth, 23, pal.CardAltBg, pal.PillBorder);
                DrawText(p, Margin + 12, cardY + 15, 8.4, false, pal.TextSecondary, I18n.T(lang, "Edición Gratuita (ZalnoVan): Desbloquea PRO para incluir el logotipo de tu taller, quitar marcas de agua y comparar Antes/Después.", "Free Edition (ZalnoVan): Unlock PRO to add your custom shop logo, remove watermarks, and enable Before/After comparison."));
                cardY += 31;
            }

            // Splits the row into 63% for the spec card, a 2.5% gap and the rest for health. With
            // contentWidth 527.28, the spec card is 332.19 wide, the gap 13.18 and the health card
            // 181.91.
            double specW = (contentWidth * 0.63);
            double healthGap = contentWidth * 0.025;
            double healthW = contentWidth - specW - healthGap;
            double specBoxH = 125;

            FillAndStrokeRect(p, Margin, cardY, specW, specBoxH, pal.CardBg, pal.CardBorder);
            DrawText(p, Margin + 12, cardY + 17, 9.2, true, pal.AccentHeading, I18n.T(lang, "ESPECIFICACIONES DEL EQUIPO", "HARDWARE SPECIFICATIONS"));
            DrawLine(p, Margin + 12, cardY + 23, Margin + specW - 12, cardY + 23, pal.Divider, 0.7);

            // Rows sit 14 points apart, from cardY + 38 to cardY + 108, inside the fixed 125-point
            // card. Values are cut to 44 characters.
            DrawKeyVal(p, pal, Margin + 12, cardY + 38, I18n.T(lang, "Equipo / Modelo:", "Model / Host:"), Truncate(current.ManufacturerModel + " (" + current.ComputerName + ")", 44));
            DrawKeyVal(p, pal, Margin + 12, cardY + 52, I18n.T(lang, "N.º Serie / BIOS:", "Serial Number:"), Truncate(current.SerialNumber, 44));
            DrawKeyVal(p, pal, Margin + 12, cardY + 66, I18n.T(lang, "Sistema Operativo:", "Operating System:"), Truncate(current.OsCaption + " (Build " + current.OsBuild + ")", 44));
            DrawKeyVal(p, pal, Margin + 12, cardY + 80, I18n.T(lang, "Procesador (CPU):", "Processor (CPU):"), Truncate(current.CpuName, 44));

            // The VRAM suffix is added only when a positive size is known.
            string gpuVram = current.GpuName + (current.GpuVramGB > 0 ? " (" + Fmt(current.GpuVramGB) + " GB)" : "");
            DrawKeyVal(p, pal, Margin + 12, cardY + 94, I18n.T(lang, "Gráfica (GPU):", "Graphics (GPU):"), Truncate(gpuVram, 44));
            DrawKeyVal(p, pal, Margin + 12, cardY + 108, I18n.T(lang, "Memoria RAM:", "Installed RAM:"), Fmt(current.TotalRamGB) + " GB (" + Fmt(current.RamUsedPercent) + "% " + I18n.T(lang, "en uso", "in use") + ")");

            double healthBoxX = Margin + specW + healthGap;
            FillAndStrokeRect(p, healthBoxX, cardY, healthW, specBoxH, pal.CardBg, pal.CardBorder);
            DrawText(p, healthBoxX + 14, cardY + 17, 9.2, true, pal.AccentHeading, I18n.T(lang, "ÍNDICE DE SALUD", "SYSTEM HEALTH INDEX"));
            DrawLine(p, healthBoxX + 14, cardY + 23, healthBoxX + healthW - 14, cardY + 23, pal.Divider, 0.7);

            string healthText = current.HealthScore.ToString();
            DrawText(p, healthBoxX + 14, cardY + 62, 31, true, pal.TextPrimary, healthText);
            // '/ 100' is placed after the score using an estimated width. A three-digit score at
            // 31 points bold measures 3 * 31 * 0.54 = 50.22, so the suffix starts at healthBoxX +
            // 68.22.
            double scoreWidth = EstimateTextWidth(healthText, 31, true);
            DrawText(p, healthBoxX + 18 + scoreWidth, cardY + 62, 13, false, pal.TextMuted, "/ 100");

            string riskTag;
            string pillFillColor = pal.PillBg;
            string pillTextColor = pal.AccentHeading;
            // A score of 85 or more is optimal, 65 to 84 advises maintenance, and below 65 needs
            // attention; only that last case switches the pill text to the critical colour. A
            // score of exactly 65 lands in the middle band.
            if (current.HealthScore >= 85)
            {
                riskTag = I18n.T(lang, "ESTADO ÓPTIMO", "OPTIMAL STATE");
            }
            else if (current.HealthScore >= 65)
            {
                riskTag = I18n.T(lang, "MANTENIMIENTO SUGERIDO", "MAINTENANCE ADVISED");
            }
            else
            {
                riskTag = I18n.T(lang, "REVISIÓN REQUERIDA", "ATTENTION REQUIRED");
                pillTextColor = pal.BarCritical;
            }

            FillAndStrokeRect(p, healthBoxX + 14, cardY + 73, healthW - 28, 18, pillFillColor, pal.PillBorder);
            DrawText(p, healthBoxX + 22, cardY + 85, 8.2, true, pillTextColor, riskTag);

            if (showComparison)
            {
                // Signed delta: a score of 58 before and 81 now gives "+23". A drop keeps the
                // minus sign from ToString, for example "-4".
                int diff = current.HealthScore - before.HealthScore;
                string diffStr = diff >= 0 ? "+" + diff : diff.ToString();
                DrawText(p, healthBoxX + 14, cardY + 109, 8.4, false, pal.TextSecondary, I18n.T(lang, "Previo: ", "Initial: ") + before.HealthScore + "/100   |   " + I18n.T(lang, "Mejora: ", "Delta: ") + diffStr + " pts");
            }
            else
            {
                DrawText(p, healthBoxX + 14, cardY + 109, 8.3, false, pal.TextSecondary, I18n.T(lang, "Tiempo activo: ", "System Uptime: ") + Fmt(current.UptimeHours) + " h");
            }

            cardY += specBoxH + 11;

            if (showComparison)
            {
                double compBoxH = 64;
                FillAndStrokeRect(p, Margin, cardY, contentWidth, compBoxH, pal.CardAltBg, pal.PillBorder);
                DrawText(p, Margin + 12, cardY + 16, 9.2, true, pal.AccentHeading, I18n.T(lang, "COMPARATIVA DE MANTENIMIENTO (ANTES VS. DESPUÉS)", "MAINTENANCE COMPARISON (BEFORE VS. AFTER)"));
                DrawLine(p, Margin + 12, cardY + 22, Margin + contentWidth - 12, cardY + 22, pal.Divider, 0.7);

                // Four equal columns across the card's inner width, each (527.28 - 24) / 4 =
                // 125.82 wide.
                double colWidth = (contentWidth - 24) / 4;
                int healthDiff = current.HealthScore - before.HealthScore;
                DrawComparisonMetric(p, pal, Margin + 12, cardY + 35, I18n.T(lang, "Índice Global", "Health Index"), before.HealthScore + " -> " + current.HealthScore + "/100", (healthDiff >= 0 ? "+" + healthDiff : healthDiff.ToString()) + " pts");
                // The difference is rounded to two decimals before the sign test. When free space
                // shrank, the badge shows the current free space instead of a negative gain.
                double spaceFreed = Math.Round(current.TotalFreeDiskGB() - before.TotalFreeDiskGB(), 2);
                string spaceDelta = spaceFreed >= 0 ? ("+" + Fmt(spaceFreed) + " GB " + I18n.T(lang, "liberados", "freed")) : (Fmt(current.TotalFreeDiskGB()) + " GB " + I18n.T(lang, "libres", "free"));
                DrawComparisonMetric(p, pal, Margin + 12 + colWidth, cardY + 35, I18n.T(lang, "Espacio Libre", "Free Storage"), Fmt(before.TotalFreeDiskGB()) + " -> " + Fmt(current.TotalFreeDiskGB()) + " GB", spaceDelta);
                // Fewer startup apps than before gives "-N". No change, or an increase, shows the
                // neutral 'Verified' label.
                int appsRemoved = before.StartupAppsCount - current.StartupAppsCount;
                string startupDelta = appsRemoved > 0 ? ("-" + appsRemoved + " " + I18n.T(lang, "programas", "startup apps")) : I18n.T(lang, "Revisado", "Verified");
                DrawComparisonMetric(p, pal, Margin + 12 + (colWidth * 2), cardY + 35, I18n.T(lang, "Carga de Inicio", "Startup Load"), before.StartupAppsCount + " -> " + current.StartupAppsCount + " apps", startupDelta);
                // Temp cache drop, rounded to 0.1 MB: 850.4 before and 120.2 now gives "-730.2 MB
                // cleaned". Zero or growth shows the current size instead.
                double mbClean = Math.Round(before.TempFolderSizeMB - current.TempFolderSizeMB, 1);
                string tempDelta = mbClean > 0 ? ("-" + Fmt(mbClean) + " MB " + I18n.T(lang, "limpiados", "cleaned")) : (Fmt(current.TempFolderSizeMB) + " MB " + I18n.T(lang, "actual", "current"));
                DrawComparisonMetric(p, pal, Margin + 12 + (colWidth * 3), cardY + 35, I18n.T(lang, "Archivos Temp.", "Temp Cache"), Fmt(before.TempFolderSizeMB) + " -> " + Fmt(current.TempFolderSizeMB) + " MB", tempDelta);
                cardY += compBoxH + 11;
            }

            // At most three disks and three volumes are listed, and the card height follows those
            // counts. With two disks and two volumes the height is 33 + 38 + 42 + 8 = 121 points.
            int physCount = Math.Min(current.PhysicalDisks.Count, 3);
            int volsCount = Math.Min(current.Volumes.Count, 3);
            double storageBoxHeight = 33 + (physCount * 19) + (volsCount * 21) + 8;
            FillAndStrokeRect(p, Margin, cardY, contentWidth, storageBoxHeight, pal.CardBg, pal.CardBorder);
            DrawText(p, Margin + 12, cardY + 16.5, 9.2, true, pal.AccentHeading, I18n.T(lang, "ALMACENAMIENTO Y ESTADO S.M.A.R.T.", "STORAGE & S.M.A.R.T. STATUS"));
            DrawLine(p, Margin + 12, cardY + 22.5, Margin + contentWidth - 12, cardY + 22.5, pal.Divider, 0.7);
            double diskY = cardY + 36;

            for (int d = 0; d < physCount; d++)
            {
                var pd = current.PhysicalDisks[d];
                string extraMetrics = "";
                // Temperature appears only when it is positive, and remaining life only when wear
                // is zero or more. Life is floored at 0, so wear 7 prints 'Life 93%' and wear 120
                // prints 'Life 0%'.
                if (pd.TemperatureC > 0) extraMetrics += " · " + pd.TemperatureC + "°C";
                if (pd.WearPercent >= 0) extraMetrics += " · " + I18n.T(lang, "Vida ", "Life ") + Math.Max(0, 100 - pd.WearPercent) + "%";

                DrawText(p, Margin + 12, diskY, 8.8, true, pal.TextPrimary, "[" + pd.MediaType + "] " + Truncate(pd.Name, 42) + " (" + Fmt(pd.TotalGB) + " GB)" + extraMetrics);
                // Only the exact string "OK" counts as healthy and gets a localised label. Any
                // other status text is printed as it is, with a critical-coloured border and text.
                bool driveHealthy = pd.SmartStatus == "OK";
                string smartStatusLabel = "SMART: " + (driveHealthy ? I18n.T(lang, "OK", "HEALTHY") : pd.SmartStatus);
                FillAndStrokeRect(p, Margin + contentWidth - 106, diskY - 9, 94, 14, pal.PillBg, driveHealthy ? pal.PillBorder : pal.BarCritical);
                DrawText(p, Margin + contentWidth - 98, diskY + 0.8, 7.8, true, driveHealthy ? pal.AccentHeading : pal.BarCritical, smartStatusLabel);
                diskY += 19;
            }

            for (int v = 0; v < volsCount; v++)
            {
                var vol = current.Volumes[v];
                DrawText(p, Margin + 12, diskY + 2, 8.6, false, pal.TextSecondary, I18n.T(lang, "Unidad ", "Volume ") + Truncate(vol.Name, 24) + " — " + Fmt(vol.FreeGB) + " GB " + I18n.T(lang, "libres de ", "free of ") + Fmt(vol.TotalGB) + " GB (" + Fmt(vol.UsedPercent) + "%)");
                // The usage bar track starts 290 points in and is 527.28 - 304 = 223.28 wide, so
                // it ends 14 points before the card's right edge.
                double barX = Margin + 290;
                double barMax = contentWidth - 304;
                FillRect(p, barX, diskY - 5, barMax, 7, pal.BarTrack);
                // The fill is clamped between 4 points and the full track, so 0% still shows a
                // sliver and values over 100% stop at the end; 50% fills 111.64 points. At 90% or
                // more the bar uses the critical colour.
                double barFill = Math.Max(4, Math.Min(barMax, barMax * (vol.UsedPercent / 100.0)));
                string barColor = (vol.UsedPercent >= 90.0) ? pal.BarCritical : pal.BarNormal;
                FillRect(p, barX, diskY - 5, barFill, 7, barColor);
                diskY += 21;
            }

            cardY += storageBoxHeight + 11;

            double tileGap = 8;
            // Four tiles separated by three 8-point gaps, each (527.28 - 24) / 4 = 125.82 wide.
            double tileW = (contentWidth - (tileGap * 3)) / 4.0;
            double tileH = 52;

            // 'Protected' needs both antivirus and firewall on. The TPM note adds '/BL' only when
            // a TPM is present and BitLocker is active.
            bool isSecOk = current.AntivirusEnabled && current.FirewallEnabled;
            string devRibbonTpm = current.TpmPresent ? " · TPM" + (current.BitLockerActive ? "/BL" : "") : "";
            DrawStatusTile(p, pal, Margin, cardY, tileW, tileH,
                I18n.T(lang, "SEGURIDAD", "SECURITY"),
                isSecOk ? I18n.T(lang, "Protegido", "Protected") : I18n.T(lang, "Revisar", "Check"),
                "AV:" + (current.AntivirusEnabled ? "ON" : "OFF") + " | FW:" + (current.FirewallEnabled ? "ON" : "OFF") + devRibbonTpm);

            // A ping of 0 shows '<1 ms' and a negative ping leaves latency out; when offline, the
            // tile shows only the offline label. Without a known link speed, the second line shows
            // the adapter name instead.
            string pingStr = (current.PingMs == 0) ? "<1 ms" : current.PingMs + " ms";
            string netPrimary = current.InternetOnline ? (current.NetworkType + (current.PingMs >= 0 ? " · " + pingStr : "")) : I18n.T(lang, "Sin conexión", "Offline");
            string netSecondary = current.NetworkSpeedMbps > 0 ? (current.NetworkSpeedMbps + " Mbps  |  " + (current.InternetOnline ? "Online" : "Local")) : Truncate(current.NetworkAdapter, 22);
            DrawStatusTile(p, pal, Margin + tileW + tileGap, cardY, tileW, tileH,
                I18n.T(lang, "RED Y LATENCIA", "NETWORK & PING"),
                netPrimary,
                netSecondary);

            // Battery health takes priority when a battery exists. Otherwise a positive system
            // temperature is shown, and failing both, the desktop label.
            string thermPrimary = current.HasBattery ? (I18n.T(lang, "Batería ", "Battery ") + current.BatteryHealthPercent + "%") : (current.SystemTempC > 0 ? (current.SystemTempC + " °C (AC)") : I18n.T(lang, "Sobremesa (AC)", "Desktop (AC)"));
            string driversRibbon = current.DeviceErrorsCount == 0 ? I18n.T(lang, "Drivers: OK", "Drivers: OK") : (current.DeviceErrorsCount + I18n.T(lang, " err. driver", " driver err."));
            // Days since the last update are appended only when the value is zero or more.
            string maintRibbon = current.DaysSinceLastUpdate >= 0 ? (" · Upd:" + current.DaysSinceLastUpdate + "d") : "";
            DrawStatusTile(p, pal, Margin + (tileW + tileGap) * 2, cardY, tileW, tileH,
                I18n.T(lang, "SISTEMA / DRIVERS", "SYSTEM / DRIVERS"),
                thermPrimary,
                driversRibbon + maintRibbon);

            DrawStatusTile(p, pal, Margin + (tileW + tileGap) * 3, cardY, tileW, tileH,
                I18n.T(lang, "ARRANQUE Y CACHÉ", "STARTUP & CACHE"),
                current.StartupAppsCount + I18n.T(lang, " apps inicio", " startup apps"),
                "Temp: " + Fmt(current.TempFolderSizeMB) + " MB");

            cardY += tileH + 11;

            // Each finding is wrapped at 92 characters with a bullet prefix, and only the first
            // four wrapped lines across all findings are kept, so one long finding can use all
            // four. With no findings the box is still drawn, 27 + 7 = 34 points tall.
            var noteLines = new List<string>();
            foreach (var finding in current.Findings)
            {
                var wrapped = WrapText("• " + finding, 92);
                foreach (var wl in wrapped)
                {
                    if (noteLines.Count < 4) noteLines.Add(wl);
                }
            }
            double notesBoxHeight = 27 + (noteLines.Count * 13) + 7;
            FillAndStrokeRect(p, Margin, cardY, contentWidth, notesBoxHeight, pal.CardBg, pal.CardBorder);
            DrawText(p, Margin + 12, cardY + 16, 9.2, true, pal.AccentHeading, I18n.T(lang, "OBSERVACIONES DEL DIAGNÓSTICO", "DIAGNOSTIC OBSERVATIONS"));
            DrawLine(p, Margin + 12, cardY + 22, Margin + contentWidth - 12, cardY + 22, pal.Divider, 0.7);
            double noteY = cardY + 34.5;
            foreach (var ln in noteLines)
            {
                DrawText(p, Margin + 12, noteY, 8.6, false, pal.TextPrimary, ln);
                noteY += 13;
            }

            cardY += notesBoxHeight + 11;
            // The footer rule sits 60 points above the page bottom. The two notes boxes fill the
            // space from the cursor down to 10 points above that rule, but are never shorter than
            // 80 points.
            double footerY = 781.89;
            double availableFormHeight = Math.Max(80.0, footerY - cardY - 10);
            // Two side-by-side boxes with a 10-point gap, each (527.28 - 10) / 2 = 258.64 wide.
            double halfW = (contentWidth - 10) / 2.0;

            FillAndStrokeRect(p, Margin, cardY, halfW, availableFormHeight, pal.CardBg, pal.CardBorder);
            DrawText(p, Margin + 12, cardY + 16, 9.2, true, pal.AccentHeading, I18n.T(lang, "INTERVENCIÓN REALIZADA", "WORK PERFORMED"));
            DrawLine(p, Margin + 12, cardY + 22, Margin + halfW - 12, cardY + 22, pal.Divider, 0.7);
            // The text area is the box height minus its 42-point heading area, wrapped at 45
            // characters per line.
            DrawMultilineBox(p, pal, Margin + 12, cardY + 34.5, availableFormHeight - 42, 45, settings.WorkPerformedNotes);

            double rightBoxX = Margin + halfW + 10;
            FillAndStrokeRect(p, rightBoxX, cardY, halfW, availableFormHeight, pal.CardBg, pal.CardBorder);
            DrawText(p, rightBoxX + 12, cardY + 16, 9.2, true, pal.AccentHeading, I18n.T(lang, "RECOMENDACIONES AL CLIENTE", "RECOMMENDATIONS"));
            DrawLine(p, rightBoxX + 12, cardY + 22, rightBoxX + halfW - 12, cardY + 22, pal.Divider, 0.7);
            DrawMultilineBox(p, pal, rightBoxX + 12, cardY + 34.5, availableFormHeight - 42, 45, settings.RecommendationsNotes);

            DrawLine(p, Margin, footerY, PageW - Margin, footerY, pal.CardBorder, 0.8);
            // A blank technician name falls back to a fixed default label.
            string techSigned = I18n.T(lang, "Técnico responsable: ", "Technician: ") + (string.IsNullOrWhiteSpace(settings.TechnicianName) ? "Soporte IT" : settings.TechnicianName);
            DrawText(p, Margin, footerY + 16, 8.8, true, pal.TextPrimary, Truncate(techSigned, 74));
            if (isPro)
            {
                string contactBlock = (settings.ShopName ?? "") + "  |  " + (settings.ContactInfo ?? "");
                // Trimming spaces and '|' from both ends removes the separator when one side is
                // empty, so an empty contact leaves just the shop name.
                DrawText(p, Margin, footerY + 29.0, 8.1, false, pal.TextSecondary, Truncate(contactBlock.Trim(new[] { ' ', '|' }), 96));
                DrawTextRight(p, PageW - Margin, footerY + 22, 8.2, true, pal.AccentHeading, I18n.T(lang, "CERTIFICADO DE REVISIÓN", "VERIFIED SERVICE REPORT"));
            }
            else
            {
                DrawText(p, Margin, footerY + 29.0, 8.1, false, pal.TextSecondary, I18n.T(lang, "Generado con ZalnoVan (Free Edition) — Northwind Labs | diagnostics.example", "Generated with ZalnoVan (Free Edition) — Northwind Labs | diagnostics.example"));
                DrawTextRight(p, PageW - Margin, footerY + 22, 8.2, true, pal.TextMuted, "ZALNOVAN FREE EDITION");
            }

            // Only now is the content complete. The logo bytes and size are passed along so the
            // page can register the image that the content stream names ImLogo.
            WritePdfDocument(outputPath, p.ToString(), logoJpeg, logoW, logoH);
        }

        /// <summary>
        /// Draws the label in regular weight and the value in bold 98 points to its right; a null
        /// value draws as empty.
        /// </summary>
        private static void DrawKeyVal(StringBuilder sb, PdfPalette pal, double x, double yTop, string key, string val)
        {
            DrawText(sb, x, yTop, 8.6, false, pal.TextSecondary, key);
            DrawText(sb, x + 98, yTop, 8.6, true, pal.TextPrimary, val ?? "");
        }

        /// <summary>
        /// Draws three stacked lines per column: the label, then 'before -&gt; after' in bold 12
        /// points lower, then the delta in the accent colour 23.5 points below the label.
        /// </summary>
        private static void DrawComparisonMetric(StringBuilder sb, PdfPalette pal, double x, double yTop, string label, string beforeAfter, string deltaBadge)
        {
            DrawText(sb, x, yTop, 8.0, false, pal.TextMuted, label);
            DrawText(sb, x, yTop + 12, 9.0, true, pal.TextPrimary, beforeAfter);
            DrawText(sb, x, yTop + 23.5, 8.2, true, pal.AccentHeading, deltaBadge);
        }

        /// <summary>
        /// Draws a framed tile with a title, a main value cut to 18 characters and a subline cut to
        /// 24. The caller picks the size, but the text offsets are fixed.
        /// </summary>
        private static void DrawStatusTile(StringBuilder sb, PdfPalette pal, double x, double yTop, double w, double h, string title, string mainVal, string subVal)
        {
            FillAndStrokeRect(sb, x, yTop, w, h, pal.CardBg, pal.CardBorder);
            DrawText(sb, x + 10, yTop + 14, 7.6, true, pal.TextMuted, title);
            DrawText(sb, x + 10, yTop + 30, 10.0, true, pal.TextPrimary, Truncate(mainVal, 18));
            DrawText(sb, x + 10, yTop + 43, 7.7, false, pal.TextSecondary, Truncate(subVal, 24));
        }

        private static void DrawMultilineBox(StringBuilder sb, PdfPalette pal, double x, double yStart, double maxHeight, int wrapChars, string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            int maxLines = Math.Max(2, (int)(maxHeight / 12.5));
            var lines = new List<string>();
            string[] paragraphs = text.Replace("\r\n", "\n").Split('\n');
            foreach (var para in paragraphs)
            {
                if (string.IsNullOrWhiteSpace(para)) continue;
                var wrapped = WrapText(para.Trim(), wrapChars);
                foreach (var wl in wrapped)
                {
                    lines.Add(wl);
                    // The inner break stops inside a long paragraph and the outer break stops
                    // further paragraphs, so at most maxLines lines are drawn.
                    if (lines.Count >= maxLines) break;
                }
                if (lines.Count >= maxLines) break;
            }

            double currY = yStart;
            foreach (var ln in lines)
            {
                DrawText(sb, x, currY, 8.4, false, pal.TextSecondary, ln);
                currY += 12.5;
            }
        }

        /// <summary>
        /// Greedy word wrap on single spaces: a word joins the current line if line, space and word
        /// together fit maxChars. "aaa bbb ccc" at 7 gives "aaa bbb" and "ccc". A word longer than
        /// maxChars is not split and becomes its own longer line. Empty input gives an empty list.
        /// </summary>
        private static List<string> WrapText(string text, int maxChars)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(text)) return result;
            string[] words = text.Split(' ');
            StringBuilder current = new StringBuilder();
            foreach (var w in words)
            {
                if (current.Length == 0)
                {
                    current.Append(w);
                }
                else if (current.Length + 1 + w.Length <= maxChars)
                {
                    current.Append(' ').Append(w);
                }
                else
                {
                    result.Add(current.ToString());
                    current.Clear();
                    current.Append(w);
                }
            }
            if (current.Length > 0) result.Add(current.ToString());
            return result;
        }

        /// <summary>
        /// Longer input becomes its first max - 1 characters plus an ellipsis, so the result is max
        /// characters long; Truncate("abcdef", 4) is "abc…". Null or empty input gives "".
        /// </summary>
        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (s.Length > max) return s.Substring(0, max - 1) + "…";
            return s;
        }

        /// <summary>
        /// The rectangle's lower-left corner in PDF space is PageH - yTop - h, so the 94-point
        /// header at yTop 0 gets pdfY 747.89. Invariant culture keeps '.' as the decimal mark,
        /// which PDF number syntax requires.
        /// </summary>
        private static void FillRect(StringBuilder sb, double x, double yTop, double w, double h, string hexColor)
        {
            double pdfY = PageH - yTop - h;
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                "{0} rg {1:F2} {2:F2} {3:F2} {4:F2} re f\n",
                HexToRgbPdf(hexColor), x, pdfY, w, h);
        }

        /// <summary>
        /// Same y flip as FillRect, then fills and strokes in one operator (B) with a fixed
        /// 0.7-point border.
        /// </summary>
        private static void FillAndStrokeRect(StringBuilder sb, double x, double yTop, double w, double h, string fillHex, string strokeHex)
        {
            double pdfY = PageH - yTop - h;
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                "{0} rg {1} RG 0.7 w {2:F2} {3:F2} {4:F2} {5:F2} re B\n",
                HexToRgbPdf(fillHex), HexToRgbPdf(strokeHex), x, pdfY, w, h);
        }

        /// <summary>
        /// Builds the outline from four straight edges and four cubic Bézier corners; kappa = r *
        /// 0.55228475 is the usual control distance for a quarter circle. A null fill or stroke
        /// drops that colour and ends with f (fill only) or S (stroke only) instead of B.
        /// strokeWidth is written only when a stroke colour is given.
        /// </summary>
        private static void DrawRoundedRect(StringBuilder sb, double x, double yTop, double w, double h, double r,
            string fillHex, string strokeHex, double strokeWidth)
        {
            double pdfY = PageH - yTop - h;
            double kappa = r * 0.55228475;
            StringBuilder sbLocal = new StringBuilder();
            if (!string.IsNullOrEmpty(fillHex)) sbLocal.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0} rg ", HexToRgbPdf(fillHex));
            if (!string.IsNullOrEmpty(strokeHex)) sbLocal.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0} RG {1:F2} w ", HexToRgbPdf(strokeHex), strokeWidth);
            // The path starts on the bottom edge just right of the lower-left corner and runs
            // counter-clockwise in PDF space; h closes it.
            sbLocal.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:F2} {1:F2} m ", x + r, pdfY);
            sbLocal.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:F2} {1:F2} l ", x + w - r, pdfY);
            sbLocal.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:F2} {1:F2} {2:F2} {3:F2} {4:F2} {5:F2} c ", x + w - r + kappa, pdfY, x + w, pdfY + r - kappa, x + w, pdfY + r);
            sbLocal.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:F2} {1:F2} l ", x + w, pdfY + h - r);
            sbLocal.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:F2} {1:F2} {2:F2} {3:F2} {4:F2} {5:F2} c ", x + w, pdfY + h - r + kappa, x + w - r + kappa, pdfY + h, x + w - r, pdfY + h);
            sbLocal.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:F2} {1:F2} l ", x + r, pdfY + h);
            sbLocal.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:F2} {1:F2} {2:F2} {3:F2} {4:F2} {5:F2} c ", x + r - kappa, pdfY + h, x, pdfY + h - r + kappa, x, pdfY + h - r);
            sbLocal.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:F2} {1:F2} l ", x, pdfY + r);
            sbLocal.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:F2} {1:F2} {2:F2} {3:F2} {4:F2} {5:F2} c h ", x, pdfY + r - kappa, x + r - kappa, pdfY, x + r, pdfY);
            if (!string.IsNullOrEmpty(fillHex) && !string.IsNullOrEmpty(strokeHex)) sbLocal.Append("B\n");
            else if (!string.IsNullOrEmpty(fillHex)) sbLocal.Append("f\n");
            else sbLocal.Append("S\n");
            sb.Append(sbLocal.ToString());
        }

        /// <summary>
        /// Both endpoints are flipped against PageH; there is no height term because a line has no
        /// extent to subtract.
        /// </summary>
        private static void DrawLine(StringBuilder sb, double x1, double yTop1, double x2, double yTop2, string strokeHex, double width)
        {
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                "{0} RG {1:F2} w {2:F2} {3:F2} m {4:F2} {5:F2} l S\n",
                HexToRgbPdf(strokeHex), width, x1, PageH - yTop1, x2, PageH - yTop2);
        }

        /// <summary>
        /// yBaselineTop is the baseline's distance from the page top, not the top of the glyphs. F1
        /// and F2 are the regular and bold fonts declared as objects 4 and 5.
        /// </summary>
        private static void DrawText(StringBuilder sb, double x, double yBaselineTop, double fontSize, bool bold, string hexColor, string text)
        {
            double pdfY = PageH - yBaselineTop;
            string font = bold ? "/F2" : "/F1";
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                "BT {0} {1:F2} Tf {2} rg 1 0 0 1 {3:F2} {4:F2} Tm ({5}) Tj ET\n",
                font, fontSize, HexToRgbPdf(hexColor), x, pdfY, EscapePdfWinAnsi(text));
        }

        /// <summary>
        /// Right alignment relies on EstimateTextWidth, so the text ends near xRight rather than
        /// exactly on it.
        /// </summary>
        private static void DrawTextRight(StringBuilder sb, double xRight, double yBaselineTop, double fontSize, bool bold, string hexColor, string text)
        {
            double width = EstimateTextWidth(text, fontSize, bold);
            DrawText(sb, xRight - width, yBaselineTop, fontSize, bold, hexColor, text);
        }

        /// <summary>
        /// The cm matrix scales PDF's unit-square image to w x h at the flipped origin, and q/Q
        /// restore the graphics state so the scale does not affect later drawing. name must match
        /// the /XObject key that WritePdfDocument registers.
        /// </summary>
        private static void DrawImage(StringBuilder sb, string name, double x, double yTop, double w, double h)
        {
            double pdfY = PageH - yTop - h;
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                "q {0:F2} 0 0 {1:F2} {2:F2} {3:F2} cm /{4} Do Q\n",
                w, h, x, pdfY, name);
        }

        /// <summary>
        /// Estimates width from the character count: 0.5 of the font size per character, or 0.54
        /// for bold. 'REF' at 10 points bold is 16.2. No real glyph metrics are used.
        /// </summary>
        private static double EstimateTextWidth(string text, double fontSize, bool bold)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            double factor = bold ? 0.54 : 0.50;
            return text.Length * fontSize * factor;
        }

        /// <summary>
        /// Turns '#RRGGBB' into three 0..1 components with three decimals for the rg and RG
        /// operators; '#FFFFFF' gives "1.000 1.000 1.000". A string that is not six characters long
        /// after removing '#' yields black.
        /// </summary>
        private static string HexToRgbPdf(string hex)
        {
            string clean = hex.TrimStart('#');
            if (clean.Length != 6) return "0 0 0";
            int r = Convert.ToInt32(clean.Substring(0, 2), 16);
            int g = Convert.ToInt32(clean.Substring(2, 2), 16);
            int b = Convert.ToInt32(clean.Substring(4, 2), 16);
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:F3} {1:F3} {2:F3}",
                r / 255.0, g / 255.0, b / 255.0);
        }

        /// <summary>
        /// Encodes to code page 1252 to match the fonts' WinAnsiEncoding, then escapes the string
        /// delimiters '(', ')' and '\'. Control bytes and bytes of 127 or more are written as
        /// three-digit octal, so 'é' (233) becomes \351. The output is plain ASCII, so the
        /// Encoding.ASCII step in WritePdfDocument loses nothing. Characters outside code page 1252
        /// are replaced by the encoder's fallback.
        /// </summary>
        private static string EscapePdfWinAnsi(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            Encoding win1252 = Encoding.GetEncoding(1252);
            byte[] bytes = win1252.GetBytes(text);
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                if (b == 40) sb.Append("\\(");
                else if (b == 41) sb.Append("\\)");
                else if (b == 92) sb.Append("\\\\");
                else if (b < 32 || b >= 127)
                {
                    sb.Append('\\');
                    sb.Append(Convert.ToString(b, 8).PadLeft(3, '0'));
                }
                else sb.Append((char)b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Loads the image and shrinks anything wider than 400 pixels proportionally, so 1200x600
        /// becomes 400x200. It draws the image onto a 24-bit bitmap cleared to bgMatte and saves
        /// that as JPEG. w and h are the bitmap size the PDF image object will declare. Any
        /// exception leaves jpegBytes null, so the caller falls back to its drawn badge.
        /// </summary>
        private static void TryPrepareLogoJpeg(string path, Color bgMatte, out byte[] jpegBytes, out int w, out int h)
        {
            jpegBytes = null;
            w = 0; h = 0;
            try
            {
                using (Image original = Image.FromFile(path))
                {
                    int maxPdfW = 400;
                    int srcW = original.Width;
                    int srcH = original.Height;
                    if (srcW > maxPdfW)
                    {
                        srcH = (int)Math.Round(srcH * (maxPdfW / (double)srcW));
                        srcW = maxPdfW;
                    }
                    using (Bitmap flattened = new Bitmap(srcW, srcH, PixelFormat.Format24bppRgb))
                    {
                        using (Graphics g = Graphics.FromImage(flattened))
                        {
                            g.Clear(bgMatte);
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(original, 0, 0, srcW, srcH);
                        }
                        using (MemoryStream ms = new MemoryStream())
                        {
                            flattened.Save(ms, ImageFormat.Jpeg);
                            jpegBytes = ms.ToArray();
                            w = srcW; h = srcH;
                        }
                    }
                }
            }
            catch { jpegBytes = null; }
        }

        /// <summary>
        /// Writes objects in a fixed order: 1 catalog, 2 page tree, 3 page, 4 and 5 regular and
        /// bold fonts, 6 the content stream, and 7 the logo when present. offsets[i] is the byte
        /// position where object i starts. Index 0 stands for the free entry, so offsets.Count is
        /// also the trailer /Size: 7, or 8 with a logo. The file is built in memory and written in
        /// a single call.
        /// </summary>
        private static void WritePdfDocument(string outputPath, string contentStreamText, byte[] logoJpeg, int logoW, int logoH)
        {
            // The escaped content is ASCII, one byte per character, so its length is the stream's
            // byte count for /Length.
            byte[] contentBytes = Encoding.ASCII.GetBytes(contentStreamText);
            bool hasLogo = logoJpeg != null && logoJpeg.Length > 0;

            using (MemoryStream ms = new MemoryStream())
            {
                List<long> offsets = new List<long>();
                offsets.Add(0);
                // WriteAscii uses Latin-1, so each non-ASCII character on the second comment line
                // becomes one byte above 127.
                WriteAscii(ms, "%PDF-1.4\n%âãÏÓ\n");
                offsets.Add(ms.Position);
                WriteAscii(ms, "1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
                offsets.Add(ms.Position);
                WriteAscii(ms, "2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n");
                offsets.Add(ms.Position);
                // The image resource is declared only when there is a logo, matching Generate,
                // which draws ImLogo only when it prepared one.
                string resources = hasLogo ? " /XObject << /ImLogo 7 0 R >>" : "";
                WriteAscii(ms, string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:F2} {1:F2}] /Resources << /Font << /F1 4 0 R /F2 5 0 R >>{2} >> /Contents 6 0 R >>\nendobj\n",
                    PageW, PageH, resources));
                offsets.Add(ms.Position);
                WriteAscii(ms, "4 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>\nendobj\n");
                offsets.Add(ms.Position);
                WriteAscii(ms, "5 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>\nendobj\n");
                offsets.Add(ms.Position);
                // /Length counts only the stream bytes; the newline before endstream falls outside
                // it.
                WriteAscii(ms, "6 0 obj\n<< /Length " + contentBytes.Length + " >>\nstream\n");
                ms.Write(contentBytes, 0, contentBytes.Length);
                WriteAscii(ms, "\nendstream\nendobj\n");

                if (hasLogo)
                {
                    offsets.Add(ms.Position);
                    WriteAscii(ms, string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "7 0 obj\n<< /Type /XObject /Subtype /Image /Width {0} /Height {1} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {2} >>\nstream\n",
                        logoW, logoH, logoJpeg.Length));
                    ms.Write(logoJpeg, 0, logoJpeg.Length);
                    WriteAscii(ms, "\nendstream\nendobj\n");
                }

                // startxref must hold the byte offset of the xref keyword, so the position is
                // taken before that keyword is written.
                long xrefPos = ms.Position;
                WriteAscii(ms, "xref\n0 " + offsets.Count + "\n");
                // Each entry is exactly 20 bytes: a ten-digit offset, a five-digit generation, a
                // type letter, a space and a newline. Entry 0 is the head of the free list.
                WriteAscii(ms, "0000000000 65535 f \n");
                for (int i = 1; i < offsets.Count; i++)
                {
                    WriteAscii(ms, offsets[i].ToString("D10", System.Globalization.CultureInfo.InvariantCulture) + " 00000 n \n");
                }
                WriteAscii(ms, "trailer\n<< /Size " + offsets.Count + " /Root 1 0 R >>\nstartxref\n" + xrefPos + "\n%%EOF\n");
                File.WriteAllBytes(outputPath, ms.ToArray());
            }
        }

        /// <summary>
        /// Writes with code page 28591 (ISO-8859-1), which maps each character up to U+00FF to a
        /// single byte.
        /// </summary>
        private static void WriteAscii(Stream s, string text)
        {
            byte[] b = Encoding.GetEncoding(28591).GetBytes(text);
            s.Write(b, 0, b.Length);
        }

        /// <summary>
        /// Formats with at most one decimal, an invariant '.' separator and no trailing zero: 15.94
        /// gives "15.9", 16.0 gives "16", and 15.96 rounds to "16".
        /// </summary>
        private static string Fmt(double v)
        {
            return v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
