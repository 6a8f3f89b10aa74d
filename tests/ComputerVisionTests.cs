using System.Net;
using System.Net.Sockets;
using System.Text;
using ComputerVision;
using Oblera.Windows.Native;
using Oblera.Windows.Native.Types;
using SixLabors.ImageSharp;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using SixLabors.ImageSharp.PixelFormats;
using Image = SixLabors.ImageSharp.Image;

namespace Oblera.Tests;

/// <summary>
/// A form with two labels and the model whose two constant predictions frame them.
/// </summary>
public sealed class CvFixture : IDisposable
{
    public TestForm Window { get; }
    public int Handle { get; }
    public (int Width, int Height) Size { get; }
    public float[][] Rows { get; }

    public CvFixture()
    {
        // The form is 500 x 300 with a white background, so the two labels are the only dark
        // areas.
        Window = new TestForm(form =>
        {
            form.BackColor = Color.White;
            form.Controls.Add(new Label { Name = "name", Text = "John Smith", Font = new Font("Arial", 28f), AutoSize = true, Location = new Point(30, 30) });
            form.Controls.Add(new Label { Name = "dob", Text = "1984", Font = new Font("Arial", 28f), AutoSize = true, Location = new Point(30, 150) });
        }, 500, 300);
        Handle = Window.Invoke(() => (int)Window.Form.Handle);
        // This is the outer window rectangle, frame included. Size and every mapping below use it.
        User.GetWindowRect(new IntPtr(Handle), out RECT rect);
        Size = (rect.Right - rect.Left, rect.Bottom - rect.Top);
        Rows = new[] { "name", "dob" }.Select((label, i) =>
        {
            // Screen to image (the screenshot starts 7 px right of the window's left edge), image
            // to model input (640 x 640), with a margin of 8 px.
            var bounds = Window.Invoke(() => Window.Form.Controls[label]!.RectangleToScreen(Window.Form.Controls[label]!.ClientRectangle));
            // A window 500 px wide gives an xScale of 1.28.
            float xScale = 640f / Size.Width, yScale = 640f / Size.Height;
            var left = (bounds.Left - rect.Left - 7 - 8) * xScale;
            var right = (bounds.Right - rect.Left - 7 + 8) * xScale;
            var top = (bounds.Top - rect.Top - 8) * yScale;
            var bottom = (bounds.Bottom - rect.Top + 8) * yScale;
            // Each row holds centre x, centre y, width, height and objectness, then one score per
            // label in the order written at 139. "name" scores 0.9 and "dob" 0.8.
            return new[] { (left + right) / 2, (top + bottom) / 2, right - left, bottom - top, 0.9f, i == 0 ? 0.9f : 0.1f, i == 1 ? 0.8f : 0.1f };
        }).ToArray();
        // The model folder may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(Inferer.GetModelPath())!);
        // The model is written where Inferer loads it from, so tests using Inferer depend on this
        // fixture having run.
        OnnxModelWriter.Write(Inferer.GetModelPath(), new[] { "name", "dob" }, Rows);
    }

    public void Dispose() => Window.Dispose();
}

public class ComputerVisionTests : IClassFixture<CvFixture>
{
    private readonly CvFixture fixture;

    public ComputerVisionTests(CvFixture fixture)
    {
        this.fixture = fixture;
        // No proxy discovery: under Wine it can outlast the wait for the upload.
        HttpClient.DefaultProxy = new WebProxy();
    }

    /// <summary>
    /// A local HTTP endpoint that answers one request and gives its method and body.
    /// </summary>
    private static (string Url, Task<(string Method, byte[] Body)> Request) Listen()
    {
        // Port 0 lets the system choose a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var request = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var head = new List<byte>();
            // The head is read one byte at a time until the blank line that ends it.
            while (!Encoding.ASCII.GetString(head.ToArray()).EndsWith("\r\n\r\n"))
            {
                head.Add((byte)stream.ReadByte());
            }
            var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
            // The request must carry Content-Length, or First throws and the task faults.
            var length = int.Parse(lines.First(line => line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)).Split(':')[1]);
            var body = new byte[length];
            await stream.ReadExactlyAsync(body);
            // The reply has an empty body and closes the connection.
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            // The listener stops after one request, so each Listen serves exactly one upload.
            listener.Stop();
            return (lines[0].Split(' ')[0], body);
        });
        return ($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/screens/1", request);
    }

    [Fact]
    public async Task RunPredictionsReadsTextPerLabelUploadsAndCaches()
    {
        var (url, request) = Listen();
        var result = CvChannel.RunPredictions(fixture.Handle, url);
        Assert.Equal("John Smith", ((string)result["name"]["value"]).Trim());
        Assert.Equal("1984", ((string)result["dob"]["value"]).Trim());
        // 0.81 is objectness 0.9 times the "name" class score 0.9.
        Assert.Equal(0.81f, (float)result["name"]["score"], 3);
        var (method, body) = await request.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("PUT", method);
        // The uploaded body starts with the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, body.Take(4));

        // The same handle returns the very same result object, so results are cached per handle.
        Assert.Same(result, CvChannel.RunPredictions(fixture.Handle, Listen().Url));
        Assert.Throws<ArgumentNullException>(() => CvChannel.RunPredictions(IntPtr.Zero, url));
    }

    private MemoryStream BlankJpeg()
    {
        // The image is blank white and the size of the window, so any predictions come only from
        // the model's constant rows.
        using var image = new Image<Rgba32>(fixture.Size.Width, fixture.Size.Height, new Rgba32(255, 255, 255));
        var stream = new MemoryStream();
        image.SaveAsJpeg(stream);
        return stream;
    }

    [Fact]
    public void InferFindsTheModelsPredictionsInImageCoordinates()
    {
        Inferer.Infer(BlankJpeg());
        // Only the second call is checked, so repeated inference must still return both
        // predictions.
        var predictions = Inferer.Infer(BlankJpeg());
        Assert.Equal(new[] { "name", "dob" }, predictions.Select(p => p.Label.Name));
        var row = fixture.Rows[1];
        // The row is mapped back to the image. Left is (cx - w/2) * width / 640, the inverse of
        // the scaling at 131.
        Assert.Equal((row[0] - row[2] / 2) * fixture.Size.Width / 640f, predictions[1].Rectangle.Left, 1);
        Assert.Equal((row[1] + row[3] / 2) * fixture.Size.Height / 640f, predictions[1].Rectangle.Bottom, 1);
    }

    [Fact]
    public void DrawPredictionsWritesJpegWithBoxesAndLabels()
    {
        var stream = BlankJpeg();
        var predictions = Inferer.Infer(stream);
        var path = Path.Combine(Path.GetTempPath(), "oblera-predictions.jpg");
        Inferer.DrawPredictionsOnImage(stream, predictions, path);
        using var drawn = Image.Load<Rgba32>(path);
        var box = predictions[0].Rectangle;
        // A pixel counts as dark when its channels sum below 600. White sums to 765.
        bool Dark(int x, int y) => drawn[x, y].R + drawn[x, y].G + drawn[x, y].B < 600;
        // The box's left edge at mid-height lies on the drawn border.
        Assert.True(Dark((int)box.Left, (int)(box.Top + box.Bottom) / 2));
        // The box is outlined, not filled, so its centre stays light.
        Assert.False(Dark((int)(box.Left + box.Right) / 2, (int)(box.Top + box.Bottom) / 2));
        // The label text sits within 20 px above the box, somewhere in its first 60 px.
        Assert.Contains(Enumerable.Range((int)box.Left, 60), x => Enumerable.Range((int)box.Top - 20, 15).Any(y => Dark(x, y)));
    }

    [Fact]
    public void BitmapCompareTellsEqualDifferentAndResizedApart()
    {
        using var first = new Bitmap(20, 10);
        using var same = new Bitmap(20, 10);
        using var other = new Bitmap(20, 10);
        other.SetPixel(3, 4, Color.Red);
        using var larger = new Bitmap(21, 10);
        Assert.True(BitmapCompare.AreBitmapsEqual(first, same));
        Assert.False(BitmapCompare.AreBitmapsEqual(first, other));
        // One changed pixel out of 200 gives 0.25.
        Assert.Equal(0.25, BitmapCompare.GetBitmapDifferencePercentage(first, other), 3);
        Assert.False(BitmapCompare.AreBitmapsEqual(first, larger));
        // A size mismatch returns 300 instead of a measured difference.
        Assert.Equal(300, BitmapCompare.GetBitmapDifferencePercentage(first, larger));
        Assert.True(BitmapCompare.AreBitmapsEqual(first, first));
        Assert.Equal(0, BitmapCompare.GetBitmapDifferencePercentage(first, first));

        using var argb = new Bitmap(20, 10);
        using var rgb = new Bitmap(20, 10, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        foreach (var bitmap in new[] { argb, rgb })
        {
            using var graphics = Graphics.FromImage(bitmap);
            graphics.Clear(Color.FromArgb(10, 20, 30));
        }
        // The same colour in 32 bpp and 24 bpp compares equal, so pixel format alone is no
        // difference.
        Assert.True(BitmapCompare.AreBitmapsEqual(argb, rgb));
        Assert.Equal(0, BitmapCompare.GetBitmapDifferencePercentage(argb, rgb));
    }
}
