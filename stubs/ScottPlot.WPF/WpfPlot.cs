// Stand-in for the ScottPlot.WPF package's WpfPlot control (not served by the package registry
// here). It holds a ScottPlot Plot, renders it with the ScottPlot package at the control's size,
// and shows the picture. Only what the console's LogsView calls is here.
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ScottPlot.WPF;

public class WpfPlot : ContentControl
{
    private readonly System.Windows.Controls.Image _image = new() { Stretch = System.Windows.Media.Stretch.None };

    public Plot Plot { get; } = new();

    public WpfPlot()
    {
        Content = _image;
        SizeChanged += (_, _) => Refresh();
    }

    /// <summary>Renders the plot at the control's size and shows it.</summary>
    public void Refresh()
    {
        int w = (int)ActualWidth, h = (int)ActualHeight;
        if (w < 1 || h < 1) return;
        byte[] png = Plot.GetImage(w, h).GetImageBytes(ImageFormat.Png);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = new MemoryStream(png);
        bmp.EndInit();
        _image.Source = bmp;
    }

    /// <summary>The mouse position in the rendered plot's pixels (rendered 1:1 with the control).</summary>
    public Pixel GetPlotPixelPosition(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        return new Pixel((float)p.X, (float)p.Y);
    }
}
