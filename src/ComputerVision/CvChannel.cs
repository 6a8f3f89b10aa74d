using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Oblera.Windows.Native;
using Oblera.Windows.YoloV5;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Processing;
using Microsoft.ML.OnnxRuntime;
using Path = System.IO.Path;
using PointF = SixLabors.ImageSharp.PointF;
using RectangleF = System.Drawing.RectangleF;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using Tesseract;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ComputerVision;

/// <summary>
/// Entry point that turns a window screenshot into per-label OCR values. The last bitmap and result
/// are cached in static fields that all callers share.
/// </summary>
public class CvChannel {
    private static Bitmap _lastImageCalculated = null;
    private static Dictionary<string, Dictionary<string, object>> _lastResponseSent = new();
    
    // Helper function to format predictions into a dictionary list
    private static Dictionary<string, Dictionary<string, object>> FormatInferenceResults(
        List<YoloPrediction> predictions,
        MemoryStream stream
        ) {
        
        // Build a dictionary keyed by label, with a dictionary for each one to represent the inference results
        // For each possible class do
        return predictions.GroupBy(prediction => prediction.Label.Name)
            // For each group
            .ToDictionary(
                group => group.Key,
                group => {
                    // Map out the info from the prediction to make it easier to pass
                    var prediction = group.First();

                    var croppedRect = new RectangleF(
                        prediction.Rectangle.X,
                        prediction.Rectangle.Y,
                        prediction.Rectangle.Width,
                        prediction.Rectangle.Height
                    );
                    
                    // Set the Stream Ready for Image Parsing
                    stream.Position = 0;
                    
                    return new Dictionary<string, object> {
                        // to avoid null values if no text could be read
                        { "value", Image.GetText(stream, croppedRect) ?? "" },
                        { "score", prediction.Score },
                    };
                }
            );
    }

    public static Dictionary<string, Dictionary<string, object>> RunPredictions(
        nint windowHandle,
        string uploadEndpointUrl
        ) {
        if (windowHandle == IntPtr.Zero) {
            throw new ArgumentNullException("windowHandle", "Invalid window handle provided.");
        }

        Bitmap bitmap = Image.TakeScreenshot(windowHandle);
        // The upload runs before the cache check, so every call uploads, even when the cached
        // result is returned. The task is not awaited, so the upload can finish after this method
        // returns.
        UploadImageAsync(uploadEndpointUrl, bitmap);

        // On the first call _lastImageCalculated is null, and AreBitmapsEqual returns false, so
        // inference always runs once.
        if (BitmapCompare.AreBitmapsEqual(bitmap, _lastImageCalculated)) {
            bitmap.Dispose();
            return _lastResponseSent;
        }
        // The cache is updated before inference. If inference throws, the next identical screen
        // returns the previous _lastResponseSent.
        _lastImageCalculated?.Dispose();
        _lastImageCalculated = bitmap;
            
        using MemoryStream stream = new MemoryStream();

        // Save bitmap as a jpeg image on stream
        bitmap.Save(stream, ImageFormat.Jpeg);
        
        // Run inference on the bitmap.
        List<YoloPrediction> predictions = Inferer.Infer(stream);
        
        _lastResponseSent = FormatInferenceResults(predictions, stream);

        return _lastResponseSent;
    }

    private static void UploadImageAsync(string uploadEndpointUrl,  Bitmap bitmap) {
        // A null URL turns uploading off.
        if (uploadEndpointUrl != null) {
            // Encode the screenshot as PNG bytes
            byte[] data = Image.GetBytesFromBitmap(bitmap);

            if (data.Length == 0) {
                throw new Exception("Unable to get bytes from bitmap image.");
            }

            Uploader.UploadBytesAsync(data, uploadEndpointUrl);
        }
    }
}
