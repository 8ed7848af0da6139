/*
 * Draws "12:34" in white near the top centre of a black 1920×1080 frame and checks that ScanTimer
 * gives null before Initialize and twelve minutes thirty-four seconds after it.
 */
using OpenCvSharp;
using WWMTool.Services;
using Xunit;

namespace WWMTool.Tests;

[Trait("Category", "OpenCv")]
public class MatchTimerScannerTests
{
    private static readonly string Tessdata = Path.Combine(AppContext.BaseDirectory, "tessdata");

    [Fact]
    public void ReadsTheClockDrawnInItsRegion()
    {
        using var screenshot = new Mat(1080, 1920, MatType.CV_8UC3, Scalar.Black);
        Cv2.PutText(screenshot, "12:34", new Point(895, 65), HersheyFonts.HersheySimplex, 1.3, Scalar.White, 3);
        using var scanner = new MatchTimerScanner();

        Assert.Null(scanner.ScanTimer(screenshot));

        scanner.Initialize(Tessdata);
        Assert.Equal(new TimeSpan(0, 12, 34), scanner.ScanTimer(screenshot));
    }
}
