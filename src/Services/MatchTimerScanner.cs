/*
 * Reads a match clock from a screenshot with OCR. Initialize must run first to create a Tesseract
 * engine limited to digits, colon and space; until then ScanTimer returns null. ScanTimer crops a
 * region scaled from a 1920x1080 layout, converts it to grayscale, enlarges it threefold and
 * binarizes it with Otsu. It writes debug images to a temp folder and passes the result to
 * Tesseract through a temporary PNG. It then parses minutes and seconds from the text. Dispose
 * releases the engine.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using OpenCvSharp;
using Tesseract;
using Rect = OpenCvSharp.Rect;

namespace WWMTool.Services;

public sealed class MatchTimerScanner : IDisposable
{
    private TesseractEngine? _engine;
    private const bool DebugSave = true;

    public void Initialize(string tessdataPath)
    {
        _engine = new TesseractEngine(tessdataPath, "eng", EngineMode.Default);
        _engine.SetVariable("tessedit_char_whitelist", " 0123456789:");
        _engine.SetVariable("tessedit_pageseg_mode", "7"); // SingleLine
    }

    public TimeSpan? ScanTimer(Mat screenshot)
    {
        if (_engine == null) return null;

        // Adjust ROI proportionally based on resolution variations? At 1920x1080 start timer is at approx (880, 15) 160x70
        double scaleX = screenshot.Cols / 1920.0;
        double scaleY = screenshot.Rows / 1080.0;

        // For a 2560x1440 screenshot the scale is about 1.333, giving x 1173, y 20, w 213 and h
        // 93.
        int x = (int)(880 * scaleX);
        int y = (int)(15 * scaleY);
        int w = (int)(160 * scaleX);
        int h = (int)(70 * scaleY);

        x = Math.Max(0, x);
        y = Math.Max(0, y);
        // Clamping keeps the crop inside the image; a very small screenshot can leave zero or
        // negative size, which the next check rejects.
        w = Math.Min(screenshot.Cols - x, w);
        h = Math.Min(screenshot.Rows - y, h);

        if (w <= 0 || h <= 0) return null;

        var dbgDir = Path.Combine(Path.GetTempPath(), "WWMTool_debug");
        try { Directory.CreateDirectory(dbgDir); } catch { }

        Cv2.ImWrite(Path.Combine(dbgDir, "timer_00_screenshot.png"), screenshot);

        using var roi = screenshot.SubMat(new Rect(x, y, w, h));
        Cv2.ImWrite(Path.Combine(dbgDir, "timer_01_roi.png"), roi);

        using var gray = new Mat();
        if (roi.Channels() == 4) Cv2.CvtColor(roi, gray, ColorConversionCodes.BGRA2GRAY);
        else Cv2.CvtColor(roi, gray, ColorConversionCodes.BGR2GRAY);

        using var resized = new Mat();
        Cv2.Resize(gray, resized, new OpenCvSharp.Size(), 3.0, 3.0, InterpolationFlags.Lanczos4);

        using var binary = new Mat();
        Cv2.Threshold(resized, binary, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.Binary);

        var meanVal = Cv2.Mean(binary).Val0;
        // A mean above 200 means the image is mostly white, so it is inverted to get light digits
        // on a dark background, matching the black padding added next.
        if (meanVal > 200)
        {
            using var inv = new Mat();
            Cv2.BitwiseNot(binary, inv);
            inv.CopyTo(binary);
        }

        using var padded = new Mat();
        // A 10-pixel black margin keeps glyphs off the image edge.
        Cv2.CopyMakeBorder(binary, padded, 10, 10, 10, 10, BorderTypes.Constant, new Scalar(0));
        Cv2.ImWrite(Path.Combine(dbgDir, "timer_02_binary.png"), padded);

        var tempFile = Path.Combine(Path.GetTempPath(), $"wwm_timer_{Guid.NewGuid():N}.png");
        try
        {
            Cv2.ImWrite(tempFile, padded);
            using var pix = Pix.LoadFromFile(tempFile);
            using var page = _engine.Process(pix, PageSegMode.SingleWord);
            
            var text = page.GetText().Trim();
            File.WriteAllText(Path.Combine(dbgDir, "timer_03_ocr.txt"), "Raw: " + text);
            
            // fix common OCR mistakes
            text = text.Replace("O", "0").Replace("o", "0").Replace("l", "1").Replace("I", "1");
            
            // Expected format: 0:23 or 00:23 or 0: 23
            var match = Regex.Match(text, @"(\d{1,2})[^\d\n]*(\d{2})");
            if (match.Success)
            {
                var mins = int.Parse(match.Groups[1].Value);
                var secs = int.Parse(match.Groups[2].Value);
                // Seconds of 60 or more, as in "1:75", are rejected and the method returns null.
                if (mins >= 0 && secs >= 0 && secs < 60)
                {
                    return new TimeSpan(0, mins, secs);
                }
            }
        }
        catch
        {
            // Ignore OCR failures
        }
        finally
        {
            // The temp file is removed even when OCR throws; deletion errors are ignored.
            try { File.Delete(tempFile); } catch { }
        }

        return null;
    }

    public void Dispose()
    {
        _engine?.Dispose();
    }
}
