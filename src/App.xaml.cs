/*
 * Before WPF startup continues, tries to load the Leptonica and Tesseract native libraries from a
 * few folders under the application directory, so both are already in the process.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace WWMTool;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        PreloadTesseractNatives();
        base.OnStartup(e);
    }

    private static void PreloadTesseractNatives()
    {
        var baseDir = AppContext.BaseDirectory ?? Directory.GetCurrentDirectory();
        var roots = new[]
        {
            Path.Combine(baseDir, "x64"),
            baseDir,
            Path.Combine(baseDir, "runtimes", "win-x64", "native"),
        };

        // Each library is tried in the folder order above, and the search stops at the first
        // successful load; if none loads, startup continues silently.
        foreach (var name in new[] { "leptonica-1.82.0.dll", "tesseract50.dll" })
        {
            foreach (var root in roots)
            {
                var full = Path.Combine(root, name);
                if (File.Exists(full) && NativeLibrary.TryLoad(full, out _))
                    break;
            }
        }
    }
}
