using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using Oblera.Windows.YoloV5;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Metadata;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Path = System.IO.Path;
using PointF = SixLabors.ImageSharp.PointF;
using Font = SixLabors.Fonts.Font;
using Microsoft.ML.OnnxRuntime;

namespace ComputerVision;

public static class Inferer
{
    /// <summary>
    /// Path to the font file for rendering text in output images.
    /// </summary>
    private static readonly string FontsPath = "C:/Windows/Fonts/consola.ttf";

    /// <summary>
    /// Singleton YOLO scorer instance for reuse across multiple inferences.
    /// </summary>
    private static YoloScorer<PatientInfoModel>? _scorer;

    /// <summary>
    /// Gets or creates the YOLO scorer instance.
    /// </summary>
    private static YoloScorer<PatientInfoModel> GetScorer() {
        // The scorer is created once and the model file is loaded on first use. Later calls reuse
        // the same instance.
        _scorer ??= new YoloScorer<PatientInfoModel>(
            GetModelPath()
        );

        return _scorer;
    }

    /// <summary>
    /// Gets the full path to the model file.
    /// </summary>
    /// <returns>Absolute path to the ONNX model file.</returns>
    public static string GetModelPath() {
        return Path.Combine(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources"),
            "epic_patient_info.onnx"
        );
    }

    /// <summary>
    /// Performs object detection inference on an input image.
    /// </summary>
    /// <param name="imageStream">Stream containing the image to analyze.</param>
    /// <returns>List of detected objects with their bounding boxes and labels.</returns>
    public static List<YoloPrediction> Infer(MemoryStream imageStream) {
        // Ensure the stream is positioned at the start
        imageStream.Seek(0, SeekOrigin.Begin);

        using Image<Rgba32> image = SixLabors.ImageSharp.Image.Load<Rgba32>(imageStream);
        // The stream must hold an encoded image that ImageSharp can decode. The decoded image is
        // disposed after scoring.
        return GetScorer().Predict(image);
    }

    /// <summary>
    /// Draws detection predictions on an image with bounding boxes and labels.
    /// Saves the annotated image to the specified file path.
    /// </summary>
    /// <param name="imageStream">Stream containing the original image.</param>
    /// <param name="predictions">List of detection predictions to render.</param>
    /// <param name="resultPath">File path where the annotated image will be saved.</param>
    public static void DrawPredictionsOnImage(
        MemoryStream imageStream,
        List<YoloPrediction> predictions,
        string resultPath
    ) {
        // Ensure the stream is positioned at the start
        imageStream.Seek(0, SeekOrigin.Begin);

        using Image<Rgba32> image = SixLabors.ImageSharp.Image.Load<Rgba32>(imageStream);
        // The font file path is fixed at a Windows system location. Loading it throws if the file
        // is absent.
        var font = new Font(
            new FontCollection().Add(FontsPath),
            16f
        );
        
        foreach (var prediction in predictions) {
            double score = Math.Round(prediction.Score, 2);
            // Labels sit 23 px above and 3 px left of the box. For a box at the top edge the text
            // falls at a negative y.
            float x1 = prediction.Rectangle.Left - 3;
            float y1 = prediction.Rectangle.Top - 23;

            // Mutate runs once per prediction, each time drawing the outline and label together
            // onto the same image.
            image.Mutate(context => context
                .DrawPolygon(
                    new SolidPen(prediction.Label.Color, 1),
                    new PointF(prediction.Rectangle.Left, prediction.Rectangle.Top),
                    new PointF(prediction.Rectangle.Right, prediction.Rectangle.Top),
                    new PointF(prediction.Rectangle.Right, prediction.Rectangle.Bottom),
                    new PointF(prediction.Rectangle.Left, prediction.Rectangle.Bottom)
                )
                .DrawText(
                    $"{prediction.Label.Name} ({score})",
                    font,
                    prediction.Label.Color,
                    new PointF(x1, y1)
                )
            );
        }   

        // FileMode.Create overwrites any existing file at resultPath.
        using var fileStream = new FileStream(resultPath, FileMode.Create, FileAccess.Write);
        image.Save(fileStream, new JpegEncoder());
    }
}
