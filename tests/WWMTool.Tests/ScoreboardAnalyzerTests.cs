using OpenCvSharp;
using WWMTool.Models;
using WWMTool.Services;
using Xunit;

namespace WWMTool.Tests;

[Trait("Category", "OpenCv")]
public class ScoreboardAnalyzerTests
{
    private static readonly string Tessdata = Path.Combine(AppContext.BaseDirectory, "tessdata");

    // The analyzer's fallback layout at 1920x1080: rows 91 px apart from y=306, badge at x=185,
    // name strip at x=240 from 14 px below the row's centre.
    private static int RowY(int row) => 306 + row * 91;

    private static void DrawName(Mat frame, int row, string name) =>
        Cv2.PutText(frame, name, new Point(250, RowY(row) + 44), HersheyFonts.HersheySimplex, 0.9, Scalar.White, 2);

    private static void DrawBadge(Mat frame, int row, Scalar bgr) =>
        Cv2.Rectangle(frame, new Rect(185, RowY(row) - 30, 41, 41), bgr, -1);

    [Fact]
    public void NamesTheHealerAndTankFromTheirBadges()
    {
        using var frame = new Mat(1080, 1920, MatType.CV_8UC3, new Scalar(5, 5, 5));
        DrawName(frame, 0, "Lotus");
        DrawName(frame, 1, "Granite");
        DrawName(frame, 2, "Swift");
        DrawBadge(frame, 0, new Scalar(100, 200, 100));
        DrawBadge(frame, 1, new Scalar(60, 140, 210));
        var analyzer = new ScoreboardAnalyzer();

        var result = analyzer.AnalyzeFrame(frame, Tessdata, "eng", true, AppContext.BaseDirectory);

        Assert.Equal("[Enemy] H: Lotus | T: Granite", result.ChatReadyText);
        Assert.Collection(result.Players,
            p => Assert.Equal((PlayerRole.Healer, "Lotus", 1), (p.Role, p.Name, p.Priority)),
            p => Assert.Equal((PlayerRole.Tank, "Granite", 2), (p.Role, p.Name, p.Priority)));
        using var annotated = analyzer.GetLastAnnotated();
        Assert.Equal(frame.Size(), annotated!.Size());
    }

    [Fact]
    public void ReadsTheNameBelowTheIconWhenTheBannerIsFound()
    {
        // A 600 px banner at x=170 with the Enemy tab lit puts the icons at x=202 and the first
        // row's centre at y=574, with its name strip 14 to 54 px below that centre.
        using var frame = new Mat(1080, 1920, MatType.CV_8UC3, new Scalar(30, 30, 30));
        Cv2.Rectangle(frame, new Rect(170, 250, 600, 21), new Scalar(160, 100, 60), -1);
        Cv2.Rectangle(frame, new Rect(700, 150, 200, 40), new Scalar(0, 140, 255), -1);
        Cv2.Rectangle(frame, new Rect(172, 554, 26, 30), new Scalar(100, 200, 100), -1);
        Cv2.PutText(frame, "Lotus", new Point(220, 618), HersheyFonts.HersheySimplex, 0.9, Scalar.White, 2);

        var result = new ScoreboardAnalyzer().AnalyzeFrame(frame, Tessdata, "eng", true, "");

        Assert.Equal("[Enemy] H: Lotus", result.ChatReadyText);
    }

    [Fact]
    public void ReportsWhyNothingWasRead()
    {
        var analyzer = new ScoreboardAnalyzer();
        using var empty = new Mat();
        Assert.Equal("Screen capture was empty.", analyzer.AnalyzeFrame(empty, Tessdata, "eng", true, "").StatusMessage);

        using var frame = new Mat(1080, 1920, MatType.CV_8UC3, new Scalar(5, 5, 5));
        var missing = analyzer.AnalyzeFrame(frame, Path.Combine(Tessdata, "missing"), "eng", false, "");
        Assert.Equal(("tessdata folder not found.", "[Ally] ROLES: -"), (missing.StatusMessage, missing.ChatReadyText));

        // The blue banner shows the scoreboard, but no orange Enemy tab is lit above it.
        Cv2.Rectangle(frame, new Rect(200, 250, 1500, 20), new Scalar(160, 100, 60), -1);
        var waiting = analyzer.AnalyzeFrame(frame, Tessdata, "eng", true, "");
        Assert.Equal("Enemy tab not active (waiting for orange text).", waiting.StatusMessage);
        Assert.Empty(waiting.Players);
    }
}
