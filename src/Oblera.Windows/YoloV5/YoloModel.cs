using SixLabors.ImageSharp;

namespace Oblera.Windows.YoloV5
{
    public class YoloLabel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public Color Color { get; set; }
    }

    public class YoloPrediction
    {
        public YoloLabel Label { get; set; }
        public RectangleF Rectangle { get; set; }
        public float Score { get; set; }
    }

    /// <summary>
    /// Input size and thresholds of a YOLOv5 export. The labels come from the model file itself.
    /// </summary>
    public abstract class YoloModel
    {
        public abstract int Width { get; }
        public abstract int Height { get; }
        /// <summary>
        /// Objectness a row needs before its class scores are looked at.
        /// </summary>
        public abstract float Confidence { get; }
        /// <summary>
        /// Objectness times class score that a prediction needs.
        /// </summary>
        public abstract float MulConfidence { get; }
        /// <summary>
        /// Intersection over union above which the lower-scored of two boxes of one label goes.
        /// </summary>
        public abstract float Overlap { get; }
    }

    public class PatientInfoModel : YoloModel
    {
        public override int Width => 640;
        public override int Height => 640;
        public override float Confidence => 0.20f;
        public override float MulConfidence => 0.25f;
        public override float Overlap => 0.45f;
    }
}
