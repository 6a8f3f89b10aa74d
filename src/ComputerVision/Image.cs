using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Tesseract;
using Oblera.Windows.Native;
using Oblera.Windows.Native.Types;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

namespace ComputerVision;

public static class Image {
    private static float BASE_DPI = 96;  // Base dpi (100% scale)
    private static TesseractEngine? _tesseractEngine = null;

    private static (int left, int top, Size size) CalculateUnpaddedWindowLocation(
        Graphics g,
        RECT rect
    ) {
        int width = rect.Right - rect.Left;
        int height = rect.Bottom - rect.Top;

        // A border of 7 px at 96 DPI is scaled by DPI. At 144 DPI it becomes 10 px. It is removed
        // from the left, right and bottom edges but not the top.
        int borderXPadding = (int)((g.DpiX / BASE_DPI) * 7);
        int borderYPadding = (int)((g.DpiY / BASE_DPI) * 7);
        
        var left = rect.Left + borderXPadding;
        var top = rect.Top;
        var size = new Size(width - borderXPadding * 2, height - borderYPadding);

        return (left, top, size);
    }
    
    /// <summary>
    /// Takes a screenshot of the specified window by its handle.
    /// </summary>
    /// <param name="hwnd">The handle to the window to capture.</param>
    /// <returns>A Bitmap image of the window screenshot.</returns>
    public static Bitmap? TakeScreenshot(IntPtr hwnd) {
        // On failure this only logs. The rect default values then decide the bitmap size, and the
        // Bitmap constructor rejects a zero size.
        if (!User.GetWindowRect(hwnd, out RECT rect)) {
            Console.WriteLine("Could not get window rect");
        }

        int rWidth = rect.Right - rect.Left;
        int rHeight = rect.Bottom - rect.Top;

        // The bitmap has the full window size, but only the unpadded area is copied, so the right
        // and bottom strips stay transparent.
        Bitmap originalBmp = new Bitmap(rWidth, rHeight, PixelFormat.Format32bppArgb);
        
        using Graphics graphics = Graphics.FromImage(originalBmp);
        graphics.Clear(Color.Transparent);

        #region Calculate Screen Position
        
        var (left, top, size) = CalculateUnpaddedWindowLocation(graphics, rect);

        #endregion

        // The source coordinates are in screen space.
        graphics.CopyFromScreen(
            left,
            top,
            0,
            0,
            size,
            CopyPixelOperation.SourceCopy
        );

        return originalBmp;
    }
    
    static Bitmap CropImage(Bitmap source, RectangleF section)
    {
        // Width and height are truncated to whole pixels, so a box narrower than 1 px gives a
        // zero-size bitmap, which the Bitmap constructor rejects.
        var bitmap = new Bitmap((int)section.Width, (int)section.Height);
        using var g = Graphics.FromImage(bitmap);
        
        g.DrawImage(source, 0, 0, section, GraphicsUnit.Pixel);
        return bitmap;
    }

    /// <summary>
    /// Gets text from the image using Tesseract OCR.
    /// </summary>
    /// <param name="imageStream">Stream containing the image</param>
    /// <param name="rectangle">Rectangle section to extract text from</param>
    /// <returns>Extracted text from the image</returns>
    public static string? GetText(MemoryStream imageStream, RectangleF rectangle)
    {
        // The engine is created outside the try, so a failure to load the trained data propagates
        // instead of returning null.
        TesseractEngine engine = GetTesseractEngine();

        try
        {
            // Load the image from the stream
            imageStream.Position = 0;
            using Bitmap sourceImage = new Bitmap(imageStream);
            using Bitmap croppedImage = CropImage(sourceImage, rectangle);
            
            // Convert the cropped image to a byte array
            using (MemoryStream memoryStream = new MemoryStream()) {
                croppedImage.Save(memoryStream, ImageFormat.Png);
                memoryStream.Position = 0;
                
                // Use the Pix.LoadFromMemory method to process the image
                using Pix image = Pix.LoadFromMemory(memoryStream.ToArray());
                using Page page = engine.Process(image);
                return page.GetText();
            }

        }
        catch (Exception err)
        {
            Console.WriteLine("Unexpected Error: " + err.Message);
            Console.WriteLine("Details: ");
            Console.WriteLine(err.ToString());
        }

        // Null means OCR failed. The caller maps it to an empty value.
        return null;
    }

    /// <summary>
    /// Converts a Bitmap image to a byte array.
    /// </summary>
    /// <param name="bitmap">The Bitmap image to convert</param>
    /// <returns>Byte array representation of the Bitmap</returns>
    public static byte[] GetBytesFromBitmap(Bitmap bitmap)
    {
        using (MemoryStream stream = new MemoryStream())
        {
            bitmap.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        }
    }

    private static TesseractEngine GetTesseractEngine() {
        // The engine is created lazily and kept for the process lifetime. It reads "eng" data from
        // the resources folder under the base directory.
        _tesseractEngine ??= new TesseractEngine(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources"),
            "eng"
        );
        
        return _tesseractEngine;
    }
}
