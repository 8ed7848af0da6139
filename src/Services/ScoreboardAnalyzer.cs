using System.IO;
using System.Text;
using OpenCvSharp;
using Tesseract;
using WWMTool.Models;
using Point = OpenCvSharp.Point;
using Rect = OpenCvSharp.Rect;
using Size = OpenCvSharp.Size;

namespace WWMTool.Services;

/// <summary>
/// Analyses one scoreboard screenshot per call. The only instance state is the last annotated
/// frame, which each call disposes and replaces, so calls on one instance must not overlap.
/// </summary>
public sealed class ScoreboardAnalyzer
{
    // ──────────────────────────────────────────────
    // Content detection reference: 1920×1080
    // ──────────────────────────────────────────────
    private const double RefW = 1920.0;
    private const double RefH = 1080.0;

    private const double RefFirstRowY = 306.0;
    private const double RefRowStepY  =  91.0;
    private const int    NumRows      =   8;

    // Portrait/badge regions (above name tag)
    private const double RefPortraitCx =  205.0;   // icon center X (ref)
    private const double RefPortraitHW =   26.0;   // half-width  (ref)
    private const double RefPortraitHH =   30.0;   // half-height (ref)

    // Name section (OCR region) — centered on the name text, two lines expected
    private const double RefNameX  =  240.0;
    private const double RefNameW  =  300.0;
    private const double RefNameHH =   26.0;  // half-height per row (Larger window to capture 2 lines)

    // Scaled thresholds (grayscale mean 0-255)
    private const double MinRowBrightness  =  10.0;

    // Role detection thresholds
    private const double MinRoleFraction = 0.02;   // 2% of portrait must be role color

    // Role presence (badge icon colors)
    // Healer glow: green/yellow · Tank badge: tan/brown
    private static readonly Scalar HealerHsvLow  = new(35, 5, 40);     // broad — green/yellow glow
    private static readonly Scalar HealerHsvHigh = new(85, 160, 255);
    private static readonly Scalar TankHsvLow    = new(5, 80, 120);    // tan / sandy-brown
    private static readonly Scalar TankHsvHigh   = new(18, 255, 255);

    // Debug: dump diagnostic images to temp
    private const bool DebugSave = true;

    private Mat? _lastAnnotated;

    /// <summary>
    /// Returns a clone so the caller owns its copy and is unaffected when the next analysis
    /// disposes the stored frame.
    /// </summary>
    public Mat? GetLastAnnotated() => _lastAnnotated?.Clone();

    /// <summary>
    /// Roles come only from badge colours, and names only from OCR of rows whose name strip is
    /// bright enough. Players are ordered top to bottom and renumbered from 1.
    /// </summary>
    public AnalysisResult AnalyzeFrame(
        Mat screenshot, string tessdataPath, string language,
        bool enemySide, string assetsDir)
    {
        // These early returns skip annotation, so the previous frame's annotated image stays in
        // place.
        if (screenshot.Empty())
            return MakeResult([], enemySide, "Screen capture was empty.", "", "", "");
        if (!Directory.Exists(tessdataPath))
            return MakeResult([], enemySide, "tessdata folder not found.", "", "", "");

        int fw = screenshot.Width;
        int fh = screenshot.Height;
        // The scale factors are used only by the fallback layout and the log. For example,
        // 2560×1440 gives 1.333 on both axes.
        double scaleX = fw / RefW;
        double scaleY = fh / RefH;

        // ── 1. Detect banner (ally vs enemy marker) ──
        bool found = DetectBanner(screenshot, fw, fh,
            out int bannerTop, out int bannerBot, out int bannerLeft, out int bannerRight);

        // If hunting for enemies, wait until the Enemy tab is actually selected
        if (found && enemySide && !IsEnemyTabActive(screenshot, fw, bannerTop))
            return MakeResult([], enemySide,
                "Enemy tab not active (waiting for orange text).", "", "", "");

        // ── 2. Compute layout ──
        int iconCX, row0CY, step, portHW, portHH, nameX, nameW, nameHH;
        if (found)
        {
            // The height is inclusive (+1) but the width is not. Math.Max keeps the width
            // positive, although a detected banner already spans at least 30% of the frame.
            int bH = bannerBot - bannerTop + 1;
            int bW = Math.Max(1, bannerRight - bannerLeft);

            // Icon rows: same X center, rows ~1.5 banners below
            iconCX = bannerLeft + (int)(bW * 0.055);

            nameX  = bannerLeft + (int)(bW * 0.058);
            // Portrait crop exactly covers the icon region
            portHW = Math.Max(10, (int)(bW * 0.07));
            portHH = Math.Max(14, (int)(bW * 0.15));

            // Name region
            nameW  = Math.Max(20, (int)(bW * 5.0));
            nameHH = Math.Max(10, (int)(bW * 0.7));     // Taller to catch both lines
            // The first row is placed 14.5 banner heights below the banner. For example,
            // bannerBot=200 and bH=10 give row0CY=345.
            row0CY = bannerBot + (int)(bH * 14.5);
            // Row spacing scales with the first row's Y rather than with the banner size.
            step   = (int)(row0CY * 0.107);    // Spacing between rows
            nameX -= 3;
        }
        else
        {
            // Hardcoded fallback (Known locations when banner is missing)
            iconCX = (int)(RefPortraitCx * scaleX);   // Center X
            row0CY = (int)(RefFirstRowY * scaleY);    // Center Y of first row
            step   = (int)(RefRowStepY * scaleY);     // Distance between rows
            portHW = (int)(RefPortraitHW * scaleX);   // Half-width
            portHH = (int)(RefPortraitHH * scaleY);   // Half-height
            nameX  = (int)(RefNameX * scaleX);        // Left X
            nameW  = (int)(RefNameW * scaleX);        // Width
            nameHH = (int)(RefNameHH * scaleY);       // Half-height
        }

        // ── 3. Define per-row regions ──
        var rows = new RowInfo[NumRows];
        for (int r = 0; r < NumRows; r++)
        {
            int centerY = row0CY + r * step;

            // Portrait region — half-height capped at 30px (ref)
            int portHH_final = Math.Min(portHH, (int)(RefPortraitHH * scaleY));
            int portTop = centerY - portHH_final;
            var portrait = new Rect(iconCX - portHW, portTop,
                portHW * 2, portHH_final * 2);

            // Badge: a small square centered over the portrait (same CX, top portion)
            // Diameter is 0.8x portrait width (which is 2x portHW in pixels)
            int bSize = Math.Max(14, (int)(0.8 * (portHW * 2)));
            // The badge top is aligned with the portrait top, so the badge covers the upper part
            // of the portrait. Its side is at least 14px.
            var badge = new Rect(iconCX - bSize / 2, portTop, bSize, bSize);

            // Thin name strip right below the portrait (4px separation)
            int nameCY = portTop + portHH_final * 2 + 4;
            // The 20-reference-pixel cap usually overrides nameHH. At 1080p this gives a 40px
            // strip.
            int nameHH_final = Math.Min(nameHH, (int)(20 * scaleY)); // 40px total height max
            int nameStripY = nameCY - nameHH_final;
            var nameRow = new Rect(nameX, nameStripY,
                nameW, nameHH_final * 2);

            rows[r] = new RowInfo
            {
                Index = r,
                CenterY = centerY,
                BadgeRect = ClampRect(badge, fw, fh),
                NameRect = ClampRect(nameRow, fw, fh),
                PortraitRect = ClampRect(portrait, fw, fh),
            };
        }

        // ── 4. Quick content check (brightness + HSV analysis) ──
        using var hsv = new Mat();
        Cv2.CvtColor(screenshot, hsv, ColorConversionCodes.BGR2HSV);
        using var gray = new Mat();
        Cv2.CvtColor(screenshot, gray, ColorConversionCodes.BGR2GRAY);

        var log = new StringBuilder();
        log.AppendLine($"Frame: {fw}x{fh}  Scale: {scaleX:F3}x{scaleY:F3} (ref {RefW}x{RefH})  Timestamp: {DateTime.Now:O}");
        if (found) log.AppendLine($"Banner: Y={bannerTop}-{bannerBot} X={bannerLeft}-{bannerRight} (H={bannerBot - bannerTop + 1} W={bannerRight - bannerLeft})");
        else       log.AppendLine($"Banner NOT detected — using hardcoded fallback");
        log.AppendLine($"Layout: iconCX={iconCX}  row0Y={row0CY}  step={step}  portHW={portHW}  portHH={portHH}");
        log.AppendLine($"Healer HSV: {HealerHsvLow} – {HealerHsvHigh}");
        log.AppendLine($"Tank HSV: {TankHsvLow} – {TankHsvHigh}");
        log.AppendLine();

        foreach (var row in rows)
        {
            using var nameRoi = new Mat(gray, row.NameRect);
            row.NameBrightness = Cv2.Mean(nameRoi).Val0;
            // This is the mean grey level (0–255) of the name strip. A strip at 10 or below counts
            // as an empty slot and is not OCR'd.
            row.HasContent = row.NameBrightness > MinRowBrightness;

            // HSV role detection (OpenCV hue range 0-179)
            var br = row.BadgeRect;
            using var badgeHsv = new Mat(hsv, br);
            {
                double total = br.Width * br.Height;

                using var healerMask = new Mat();
                Cv2.InRange(badgeHsv, HealerHsvLow, HealerHsvHigh, healerMask);
                row.HealerFraction = Cv2.CountNonZero(healerMask) / total;

                using var tankMask = new Mat();
                Cv2.InRange(badgeHsv, TankHsvLow, TankHsvHigh, tankMask);
                row.TankFraction = Cv2.CountNonZero(tankMask) / total;

                var meanHsv = Cv2.Mean(badgeHsv);
                log.AppendLine($"  Row {row.Index}: Y={row.CenterY}  bright={row.NameBrightness:F1}  content={row.HasContent}  hFrac={row.HealerFraction:P1}  tFrac={row.TankFraction:P1}  meanHSV=({meanHsv.Val0:F0},{meanHsv.Val1:F0},{meanHsv.Val2:F0})  badge={br}");
            }
        }

        // Detect role via badge color fractions relative to the row average.
        double avgH = rows.Average(r => r.HealerFraction * 100);
        double avgT = rows.Average(r => r.TankFraction * 100);
        double healerThresh = avgH + 5.0;
        double tankThresh = avgT + 5.0;
        foreach (var r in rows)
        {
            double hPct = r.HealerFraction * 100;
            double tPct = r.TankFraction * 100;
            // On an exact tie between healer and tank, healer wins because it is tested first.
            if (hPct > healerThresh && r.HealerFraction >= MinRoleFraction && hPct >= tPct)
            { r.Role = PlayerRole.Healer; r.RoleConfidence = hPct; }
            else if (tPct > tankThresh && r.TankFraction >= MinRoleFraction && tPct >= hPct)
            { r.Role = PlayerRole.Tank; r.RoleConfidence = tPct; }
        }

        // Only OCR rows that have content
        var contentRows = rows.Where(r => r.HasContent).ToArray();

        string side = enemySide ? "Enemy" : "Ally";

        // With no content rows, the Tesseract engine is never created, but the annotated frame and
        // debug files are still produced.
        if (contentRows.Length == 0)
        {
            string frameInfo = found
                ? $"{fw}x{fh}  Banner: H={bannerBot - bannerTop + 1} W={bannerRight - bannerLeft}  {DateTime.Now:HH:mm:ss}"
                : $"{fw}x{fh}  Scale: {scaleX:F3}x{scaleY:F3}  {DateTime.Now:HH:mm:ss}";
            // Save debug and build annotated frame
            BuildAnnotatedFrame(screenshot, rows);
            SaveDebug(screenshot, rows, log);
            return MakeResult([], enemySide, "No scoreboard content detected.",
                log.ToString(), "No content rows to OCR.", frameInfo);
        }

        // ── 5. OCR ──
        using var engine = new TesseractEngine(tessdataPath, language, EngineMode.LstmOnly);

        // One engine is shared by all rows of this frame and disposed at the end of the method.
        foreach (var row in contentRows)
        {
            var nr = row.NameRect;
            // Strips of 4px or less are skipped. Their Name stays "" and falls back to a row label
            // if a role was found.
            if (nr.Width <= 4 || nr.Height <= 4) continue;
            using var roi = new Mat(screenshot, nr);
            using var prepared = PreprocessForOcr(roi);
            // Save preprocessed OCR image for debugging
            try
            {
                // Files are named by row index, so each frame overwrites the previous frame's
                // images.
                string dbgDir = Path.Combine(Path.GetTempPath(), "WWMTool_debug");
                Directory.CreateDirectory(dbgDir);
                Cv2.ImWrite(Path.Combine(dbgDir, $"ocr_prep_row{row.Index}.png"), prepared);
            }
            catch { /* best effort */ }
            row.Name = ReadName(engine, prepared);
        }

        // ── 6. Assemble only rows where we actually detected something ──
        var players = new List<PlayerResult>();
        // Roles can exist on rows without content, so these rows are not limited to the OCR'd
        // ones. Priority here is provisional: dedup keeps the first of each name (ignoring case)
        // and renumbers by Y.
        foreach (var row in rows.Where(r => r.Role != PlayerRole.Unknown))
        {
            string name = row.Name;
            // The fallback includes the row number, for example "Row3_Healer" for index 2. Unnamed
            // rows therefore never collapse together in dedup.
            if (string.IsNullOrWhiteSpace(name)) name = $"Row{row.Index + 1}_{row.Role}";
            players.Add(new PlayerResult
            {
                Priority = players.Count + 1,
                Name = name,
                Side = side,
                Role = row.Role,
                RowY = row.CenterY,
                Confidence = row.RoleConfidence
            });
        }

        // ── 6b. Dedup same-name duplicates (glow effect doubles) ──
        var finalDeduped = players
            .GroupBy(h => h.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(h => h.RowY)
            .Select((h, idx) => new PlayerResult
            {
                Priority = idx + 1, Name = h.Name, Side = h.Side, Role = h.Role,
                RowY = h.RowY, Confidence = h.Confidence
            })
            .ToList();

        // ── 7. Diagnostics ──
        var ocrSb = new StringBuilder();
        ocrSb.AppendLine("OCR Results (all rows with content):");
        foreach (var row in contentRows)
        {
            string roleTag = row.Role != PlayerRole.Unknown ? $" [{row.Role.ToString().ToUpper()}]" : "";
            ocrSb.AppendLine($"  Row {row.Index}: \"{row.Name}\"{roleTag}");
        }

        if (finalDeduped.Count > 0)
        {
            ocrSb.AppendLine();
            ocrSb.AppendLine("Roles detected:");
            foreach (var p in finalDeduped)
                ocrSb.AppendLine($"  #{p.Priority} {p.Role} {p.Name} (score={p.Confidence:F1})");
        }

        log.AppendLine();
        log.Append(ocrSb);

        // ── 8. Save debug annotated image ──
        BuildAnnotatedFrame(screenshot, rows);
        // The banner box is drawn only if a banner was found and annotation succeeded. Its width
        // and height include both edge pixels.
        if (found && _lastAnnotated != null)
        {
            Cv2.Rectangle(_lastAnnotated,
                new Rect(bannerLeft, bannerTop, bannerRight - bannerLeft + 1, bannerBot - bannerTop + 1),
                Scalar.Magenta, 2);
            Cv2.PutText(_lastAnnotated, "BANNER", new Point(bannerLeft + 5, bannerTop - 5),
                HersheyFonts.HersheySimplex, 0.5, Scalar.Magenta, 1);
        }
        SaveDebug(screenshot, rows, log);

        string frame = found
            ? $"{fw}x{fh}  Banner: H={bannerBot - bannerTop + 1} W={bannerRight - bannerLeft}  {DateTime.Now:HH:mm:ss}"
            : $"{fw}x{fh}  Scale: {scaleX:F3}x{scaleY:F3}  {DateTime.Now:HH:mm:ss}";
        string statusMessage = finalDeduped.Count > 0
            ? $"Detected {finalDeduped.Count} targeted role(s) on {side} side."
            : $"Scanned {contentRows.Length} rows - no roles tracked.";

        return MakeResult(finalDeduped, enemySide, statusMessage, log.ToString(), ocrSb.ToString(), frame);
    }

    // ═════════════════════════════════════════════════
    //  Helpers
    // ═════════════════════════════════════════════════

    /// <summary>
    /// Detect the banner by finding the widest near-horizontal run of a
    /// distinctive banner blue.  Anti-aliased text decomposes into short
    /// segments; the banner is one continuous line ~25-40% of frame width.
    /// </summary>
    private static bool DetectBanner(
        Mat frame, int fw, int fh,
        out int bannerTop, out int bannerBot,
        out int bannerLeft, out int bannerRight)
    {
        // The outputs are -1 on every early failure. The caller reads them only when this returns
        // true.
        bannerTop = bannerBot = bannerLeft = bannerRight = -1;

        // Banner typically below tabs, midpoint around 25-30% (300px in 1080p)
        int searchH = (int)(fh * 0.35);
        // Frames under about 86px tall give a search band below 30px and are rejected.
        if (searchH < 30) return false;

        // Look in the top section for a horizontal run of secondary blue
        using var crop = new Mat(frame, new Rect(0, 0, fw, searchH));
        using var hsv = new Mat();
        Cv2.CvtColor(crop, hsv, ColorConversionCodes.BGR2HSV);

        using var mask = new Mat();
        // Hue 90–130 is on OpenCV's 0–179 scale.
        Cv2.InRange(hsv, new Scalar(90, 15, 40), new Scalar(130, 200, 180), mask);

        // Close gaps between letters with a wide-horizontal kernel
        using var hk = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(15, 1));
        // A 15×1 close bridges horizontal gaps of up to 14px between blue pixels while leaving
        // rows separate.
        Cv2.MorphologyEx(mask, mask, MorphTypes.Close, hk);

        // Find row with the most blue pixels
        int bestRow = -1, bestCount = 0;
        for (int y = 0; y < searchH; y++)
        {
            int c = Cv2.CountNonZero(mask.Row(y));
            if (c > bestCount) { bestCount = c; bestRow = y; }
        }

        // The densest row must have blue in at least 25% of the frame width.
        if (bestRow < 0 || bestCount < fw * 0.25) return false;

        // Grow vertically around the anchor row
        int rowThresh = bestCount / 3;
        int top = bestRow, bot = bestRow;
        while (top > 0 && Cv2.CountNonZero(mask.Row(top - 1)) > rowThresh) top--;
        while (bot < searchH - 1 && Cv2.CountNonZero(mask.Row(bot + 1)) > rowThresh) bot++;

        // Sanity: banner should be ≥8px tall
        if (bot - top < 8) return false;

        bannerTop = top;
        bannerBot = bot;
        bannerLeft = 0;
        bannerRight = fw - 1;

        // Find horizontal extents at the anchor row (x edges of blue run)
        // Scan from the left edge, then from the right edge
        for (int x = 0; x < fw; x++)
        {
            // The edges are the outermost blue pixels on the anchor row, so gaps between them are
            // counted as banner.
            if (mask.At<byte>(bestRow, x) > 0) { bannerLeft = x; break; }
        }
        // This stops before x=0. The earlier width check means blue pixels exist, so it finds one.
        for (int x = fw - 1; x > 0; x--)
        {
            if (mask.At<byte>(bestRow, x) > 0) { bannerRight = x; break; }
        }

        // Additional sanity: banner should span at least 30% of frame width
        if (bannerRight - bannerLeft < fw * 0.3) return false;

        return true;
    }

    /// <summary>
    /// Check whether the tab strip above the banner has the "Enemy" tab active.
    /// The active tab in WWM is rendered in a distinctive ORANGE/YELLOW color.
    /// </summary>
    private static bool IsEnemyTabActive(Mat frame, int fw, int bannerTop)
    {
        // The tab strip runs from 40% of bannerTop down to 2px above the banner. For example,
        // bannerTop=250 gives Y 100–248. A very small bannerTop still gets a 5px strip.
        int tabY1 = Math.Max(0, bannerTop - (int)(bannerTop * 0.6));
        int tabY2 = Math.Max(tabY1 + 5, bannerTop - 2);
        int tabH = tabY2 - tabY1;
        if (tabH < 5) return false;

        // Only the middle third of the frame width is searched.
        int tabX1 = fw / 3;
        int tabX2 = fw * 2 / 3;

        using var tab = new Mat(frame, new Rect(tabX1, tabY1, tabX2 - tabX1, tabH));
        using var hsv = new Mat();
        Cv2.CvtColor(tab, hsv, ColorConversionCodes.BGR2HSV);

        // Orange/yellow tab text: hue ~10-25, saturation ≥ 80, value ≥ 150
        using var orange = new Mat();
        Cv2.InRange(hsv, new Scalar(8, 80, 150), new Scalar(28, 255, 255), orange);

        int orangePixels = Cv2.CountNonZero(orange);
        double tabTotal = tab.Rows * tab.Cols;
        // More than 0.5% of the strip must be orange. For a 640×148 strip that is over 473 pixels.
        return orangePixels > tabTotal * 0.005;
    }

    private static Rect ClampRect(Rect r, int fw, int fh)
    {
        int x = Math.Clamp(r.X, 0, fw - 1);
        int y = Math.Clamp(r.Y, 0, fh - 1);
        // Width and height are at least 1 and never run past the frame edge. A rect lying fully
        // outside collapses to a 1px strip at the edge.
        int w = Math.Clamp(r.Width, 1, fw - x);
        int h = Math.Clamp(r.Height, 1, fh - y);
        return new Rect(x, y, w, h);
    }

    private static Mat PreprocessForOcr(Mat input)
    {
        using var gray = new Mat();
        Cv2.CvtColor(input, gray, ColorConversionCodes.BGR2GRAY);

        using var eq = new Mat();
        using var clahe = Cv2.CreateCLAHE(2.0, new Size(8, 8));
        clahe.Apply(gray, eq);

        var scaled = new Mat();
        // The output size comes from the 2× factors because dsize is default.
        Cv2.Resize(eq, scaled, default, 2.0, 2.0, InterpolationFlags.Lanczos4);

        var bin = new Mat();
        // Otsu chooses the threshold itself, so the 0 passed here is ignored.
        Cv2.Threshold(scaled, bin, 0, 255, ThresholdTypes.Otsu);

        // A mostly black result means the background came out dark. Inverting gives dark text on
        // white.
        if (Cv2.Mean(bin).Val0 < 128)
            Cv2.BitwiseNot(bin, bin);

        using var denoise = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(2, 2));
        // A 2×2 opening removes white features smaller than the kernel.
        Cv2.MorphologyEx(bin, bin, MorphTypes.Open, denoise);

        // Extra padding around the text strip — Tesseract's LSTM engine
        // is sensitive to text touching the image edges
        var padded = new Mat();
        // The padding is 15px top and bottom and 20px left and right. It is white to match the
        // background after inversion.
        Cv2.CopyMakeBorder(bin, padded, 15, 15, 20, 20,
            BorderTypes.Constant, new Scalar(255));
        // These were not in using blocks, so they are disposed here. The caller disposes the
        // returned padded Mat.
        bin.Dispose();
        scaled.Dispose();
        return padded;
    }

    private static string ReadName(TesseractEngine engine, Mat prepared)
    {
        // The image goes to Tesseract through a temporary PNG with a unique name. Delete failures
        // are ignored.
        var tmp = Path.Combine(Path.GetTempPath(), $"wwm_{Guid.NewGuid():N}.png");
        try
        {
            Cv2.ImWrite(tmp, prepared);
            using var pix = Tesseract.Pix.LoadFromFile(tmp);
            // PageSegMode=7: single text line (best for small text with enough padding)
            using var page = engine.Process(pix, Tesseract.PageSegMode.SingleLine);
            return CleanName(page.GetText());
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    private static string CleanName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        // Curly quotes become ASCII first so the filter below keeps them.
        var normalized = raw.Trim()
            .Replace("’", "'")
            .Replace("“", "\"")
            .Replace("”", "\"")
            .Replace("‘", "'");
        var sb = new StringBuilder();
        foreach (char ch in normalized)
        {
            // Only ASCII letters and digits, space, ' - . _ and the two CJK ranges are kept.
            // Anything else is dropped, so the result can be empty.
            if (char.IsAsciiLetterOrDigit(ch) ||
                ch == ' ' || ch == '\'' || ch == '-' || ch == '.' || ch == '_' ||
                (ch >= '\u4E00' && ch <= '\u9FFF') ||   // CJK Unified Ideographs
                (ch >= '\u3400' && ch <= '\u4DBF'))      // CJK Extension A
                sb.Append(ch);
        }
        // The text is trimmed, then runs of spaces collapse to one. For example, "A   B" becomes
        // "A B".
        string cleaned = sb.ToString().Trim();
        // Collapse multiple consecutive spaces
        while (cleaned.Contains("  "))
            cleaned = cleaned.Replace("  ", " ");
        return cleaned;
    }

    // ══════════════════════════════════════════════
    //  Factory
    // ══════════════════════════════════════════════

    private static AnalysisResult MakeResult(
        List<PlayerResult> players, bool enemySide, string status,
        string rowDiag = "", string ocrDiag = "", string frameInfo = "")
    {
        string side = enemySide ? "Enemy" : "Ally";
        // Names keep the order of players, which is top to bottom.
        var healers = players.Where(p => p.Role == PlayerRole.Healer).Select(p => p.Name).ToList();
        var tanks   = players.Where(p => p.Role == PlayerRole.Tank).Select(p => p.Name).ToList();

        // With no roles the chat text is "[Ally] ROLES: -" or "[Enemy] ROLES: -". Otherwise it
        // looks like "[Ally] H: Row2_Healer | T: Row5_Tank".
        if (healers.Count == 0 && tanks.Count == 0)
            return new AnalysisResult
            {
                Players = players,
                ChatReadyText = $"[{side}] ROLES: -",
                StatusMessage = status,
                RowDiagnostics = rowDiag, OcrDiagnostics = ocrDiag, FrameInfo = frameInfo
            };

        // Build role parts
        var parts = new List<string>();
        if (healers.Count > 0) parts.Add("H: " + string.Join(", ", healers));
        if (tanks.Count > 0) parts.Add("T: " + string.Join(", ", tanks));

        var text = $"[{side}] " + string.Join(" | ", parts);

        return new AnalysisResult
        {
            Players = players,
            ChatReadyText = text,
            StatusMessage = status,
            RowDiagnostics = rowDiag, OcrDiagnostics = ocrDiag, FrameInfo = frameInfo
        };
    }

    private void BuildAnnotatedFrame(Mat screenshot, RowInfo[] rows)
    {
        // The previous frame is disposed first. If drawing fails, no annotated frame is kept.
        _lastAnnotated?.Dispose();
        try
        {
            var mat = screenshot.Clone();
            foreach (var row in rows)
            {
                // Portrait: white if content, gray if empty
                Scalar pc = row.HasContent ? new Scalar(255, 255, 255) : new Scalar(100, 100, 100);
                Cv2.Rectangle(mat, row.PortraitRect, pc, 1);
                // Badge: role color or gray reference frame
                Scalar bc = new Scalar(200, 200, 200);
                if (row.Role == PlayerRole.Healer) bc = new Scalar(0, 255, 0);
                else if (row.Role == PlayerRole.Tank) bc = new Scalar(0, 140, 255);
                else if (row.Role == PlayerRole.Dps) bc = new Scalar(255, 100, 100);
                // The badge box is drawn only for rows with a role. Rows without one keep the grey
                // label colour.
                if (row.Role != PlayerRole.Unknown) Cv2.Rectangle(mat, row.BadgeRect, bc, 2);
                // Name body: cyan if content, cyan dim if empty
                Scalar nc = row.HasContent ? new Scalar(0, 255, 255) : new Scalar(0, 80, 80);
                Cv2.Rectangle(mat, row.NameRect, nc, 1);
                // Row info: brightness + name + role — placed right after name strip
                string info = $"R{row.Index} b={row.NameBrightness:F0}" +
                    (row.HasContent ? " \"" + row.Name + "\"" : " (empty)") +
                    (row.Role != PlayerRole.Unknown ? $" {row.Role}" : "");
                Cv2.PutText(mat, info,
                    new Point(row.NameRect.Right + 5, row.CenterY + 5),
                    HersheyFonts.HersheySimplex, 0.4, bc);
            }
            _lastAnnotated = mat;
        }
        catch { _lastAnnotated = null; }
    }

    /// <summary>
    /// Dump debug images with region overlays to temp directory.
    /// </summary>
    private static void SaveDebug(Mat screenshot, RowInfo[] rows, StringBuilder log)
    {
        try
        {
            string dir = Path.Combine(Path.GetTempPath(), "WWMTool_debug");
            Directory.CreateDirectory(dir);

            // Full screenshot
            Cv2.ImWrite(Path.Combine(dir, "00_screenshot.png"), screenshot);

            // Annotated overview
            using var overlay = screenshot.Clone();
            foreach (var row in rows)
            {
                // Portrait: white if content, gray if empty
                Scalar pc = row.HasContent ? new Scalar(255, 255, 255) : new Scalar(100, 100, 100);
                Cv2.Rectangle(overlay, row.PortraitRect, pc, 1);
                // Badge: role color or gray
                Scalar bc = new Scalar(200, 200, 200);
                if (row.Role == PlayerRole.Healer) bc = new Scalar(0, 255, 0);
                else if (row.Role == PlayerRole.Tank) bc = new Scalar(0, 140, 255);
                else if (row.Role == PlayerRole.Dps) bc = new Scalar(255, 100, 100);
                if (row.Role != PlayerRole.Unknown) Cv2.Rectangle(overlay, row.BadgeRect, bc, 2);
                // Name body: cyan if content, cyan dim if empty
                Scalar nc = row.HasContent ? new Scalar(0, 255, 255) : new Scalar(0, 80, 80);
                Cv2.Rectangle(overlay, row.NameRect, nc, 1);
                // Row info: brightness + name + role
                string info = $"R{row.Index} b={row.NameBrightness:F0}" +
                    (row.HasContent ? " \"" + row.Name + "\"" : " (empty)") +
                    (row.Role != PlayerRole.Unknown ? $" {row.Role}" : "");
                Cv2.PutText(overlay, info,
                    new Point(row.NameRect.Right + 5, row.CenterY + 5),
                    HersheyFonts.HersheySimplex, 0.4, bc);
            }
            Cv2.ImWrite(Path.Combine(dir, "06_row_analysis.png"), overlay);

            // Text log
            File.WriteAllText(Path.Combine(dir, "diagnostics.txt"), log.ToString());
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Each analysis stage fills in more fields of this row: layout, then brightness and fractions,
    /// then role, then name.
    /// </summary>
    private sealed class RowInfo
    {
        public int Index;
        public Rect BadgeRect;
        public Rect NameRect;
        public Rect PortraitRect;
        public int CenterY;
        public double HealerFraction;
        public double TankFraction;
        public bool HasContent;
        public double NameBrightness;
        public PlayerRole Role;
        public double RoleConfidence;
        public string Name = "";
    }
}
