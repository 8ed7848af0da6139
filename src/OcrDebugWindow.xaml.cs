using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using Window = System.Windows.Window;

namespace WWMTool;

public partial class OcrDebugWindow : Window
{
    public OcrDebugWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Pushes a new frame to the debug window.
    /// </summary>
    public void UpdateFrame(Mat annotatedScreenshot, string rowDetails, string ocrOutput, string frameInfo)
    {
        // Text goes in before encoding, so a failed encode leaves new text beside the previous
        // image.
        try
        {
            FrameInfoText.Text = frameInfo;
            RowDetailsText.Text = rowDetails;
            OcrOutputText.Text = ocrOutput;
            StatusText.Text = $"Last update: {DateTime.Now:HH:mm:ss}";
            NoImageText.Visibility = Visibility.Collapsed;

            // Convert Mat to BitmapSource for WPF Image control
            using var ms = new MemoryStream(annotatedScreenshot.ImEncode(".png"));
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so disposing the stream at method end
            // keeps the image intact.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = ms;
            bitmap.EndInit();
            bitmap.Freeze();
            ScreenshotImage.Source = bitmap;
        }
        catch
        {
            // Don't let debug window issues reach the caller
        }
    }
}
