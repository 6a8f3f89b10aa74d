using System.Text.RegularExpressions;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Oblera.Windows.YoloV5
{
    /// <summary>
    /// Runs a YOLOv5 ONNX export: input [1, 3, height, width] of RGB in 0..1, output
    /// [1, rows, 5 + labels] of (cx, cy, w, h, objectness, class scores) in input pixels.
    /// </summary>
    public class YoloScorer<T> : IDisposable where T : YoloModel, new()
    {
        private static readonly Color[] Palette = { Color.Red, Color.Blue, Color.Green, Color.Orange, Color.Magenta, Color.Cyan, Color.Purple, Color.Brown };

        private readonly T model = new T();
        private readonly InferenceSession session;

        public List<YoloLabel> Labels { get; }

        public YoloScorer(string modelPath)
        {
            session = new InferenceSession(modelPath);
            Labels = ReadLabels(session.ModelMetadata.CustomMetadataMap);
        }

        /// <summary>
        /// A YOLOv5 export writes its names as a Python dict, e.g. "{0: 'name', 1: 'dob'}".
        /// </summary>
        private static List<YoloLabel> ReadLabels(Dictionary<string, string> metadata)
        {
            // Labels are read once per session; a model without "names" metadata cannot be loaded.
            if (!metadata.TryGetValue("names", out var names))
            {
                throw new InvalidDataException("The model has no \"names\" metadata");
            }
            // ParseOutput indexes Labels by class column, so this list lines up only while the ids
            // run 0, 1, 2… without gaps. Either quote matches, and a name that holds a quote ends
            // there.
            return Regex.Matches(names, @"(\d+)\s*:\s*['""]([^'""]*)['""]")
                .Select(match =>
                {
                    int id = int.Parse(match.Groups[1].Value);
                    // Colours repeat every 8 ids, so ids 0 and 8 both get Red.
                    return new YoloLabel { Id = id, Name = match.Groups[2].Value, Color = Palette[id % Palette.Length] };
                })
                .OrderBy(label => label.Id)
                .ToList();
        }

        public List<YoloPrediction> Predict(Image<Rgba32> image)
        {
            // The first input and first output are used. The results are disposed on return, so
            // the tensor is fully read before then.
            using var inputs = session.Run(new[] { NamedOnnxValue.CreateFromTensor(session.InputMetadata.Keys.First(), ExtractPixels(image)) });
            var output = inputs.First().AsTensor<float>();
            return Suppress(ParseOutput(output, image.Width, image.Height));
        }

        private DenseTensor<float> ExtractPixels(Image<Rgba32> image)
        {
            var tensor = new DenseTensor<float>(new[] { 1, 3, model.Height, model.Width });
            // Stretches without keeping the aspect ratio, so each axis gets its own gain in
            // ParseOutput.
            using var resized = image.Clone(context => context.Resize(model.Width, model.Height));
            for (int y = 0; y < model.Height; y++)
            {
                for (int x = 0; x < model.Width; x++)
                {
                    var pixel = resized[x, y];
                    tensor[0, 0, y, x] = pixel.R / 255f;
                    tensor[0, 1, y, x] = pixel.G / 255f;
                    tensor[0, 2, y, x] = pixel.B / 255f;
                }
            }
            return tensor;
        }

        private List<YoloPrediction> ParseOutput(Tensor<float> output, int imageWidth, int imageHeight)
        {
            var predictions = new List<YoloPrediction>();
            // A 1280×720 image with a 640×640 model gives xGain 2 and yGain 1.125.
            float xGain = (float)imageWidth / model.Width;
            float yGain = (float)imageHeight / model.Height;
            int dimensions = output.Dimensions[2];
            for (int row = 0; row < output.Dimensions[1]; row++)
            {
                float objectness = output[0, row, 4];
                if (objectness <= model.Confidence)
                {
                    continue;
                }
                // Columns beyond Labels are ignored. One row can yield a prediction for each label
                // that passes.
                for (int label = 0; label < dimensions - 5 && label < Labels.Count; label++)
                {
                    // Objectness 0.8 and class score 0.5 give 0.4.
                    float score = objectness * output[0, row, 5 + label];
                    if (score <= model.MulConfidence)
                    {
                        continue;
                    }
                    float cx = output[0, row, 0], cy = output[0, row, 1], w = output[0, row, 2], h = output[0, row, 3];
                    float left = Math.Clamp((cx - w / 2) * xGain, 0, imageWidth);
                    float top = Math.Clamp((cy - h / 2) * yGain, 0, imageHeight);
                    float right = Math.Clamp((cx + w / 2) * xGain, 0, imageWidth);
                    float bottom = Math.Clamp((cy + h / 2) * yGain, 0, imageHeight);
                    predictions.Add(new YoloPrediction { Label = Labels[label], Score = score, Rectangle = RectangleF.FromLTRB(left, top, right, bottom) });
                }
            }
            return predictions;
        }

        /// <summary>
        /// Non-maximum suppression per label: highest score first, dropping boxes that overlap a
        /// kept one of the same label by more than the model's Overlap.
        /// </summary>
        private List<YoloPrediction> Suppress(List<YoloPrediction> predictions)
        {
            var kept = new List<YoloPrediction>();
            // Each prediction is compared with every kept box, so the cost is quadratic in their
            // number.
            foreach (var prediction in predictions.OrderByDescending(p => p.Score))
            {
                if (!kept.Any(other => other.Label.Id == prediction.Label.Id && IntersectionOverUnion(other.Rectangle, prediction.Rectangle) > model.Overlap))
                {
                    kept.Add(prediction);
                }
            }
            return kept;
        }

        private static float IntersectionOverUnion(RectangleF a, RectangleF b)
        {
            var intersection = RectangleF.Intersect(a, b);
            float overlap = intersection.Width * intersection.Height;
            float union = a.Width * a.Height + b.Width * b.Height - overlap;
            // Empty boxes give 0 instead of a division by zero.
            return union <= 0 ? 0 : overlap / union;
        }

        public void Dispose()
        {
            session.Dispose();
        }
    }
}
