// Stand-in for the Tesseract OCR wrapper, which no package serves here: the TesseractEngine, Pix
// and Page that ComputerVision's Image calls. The recognition is RapidOcrNet's, with the PP-OCRv5
// models that its package copies under the base directory; the trained-data folder and language are
// not read.
using RapidOcrNet;
using SkiaSharp;

namespace Tesseract
{
    public class TesseractEngine : IDisposable
    {
        private readonly RapidOcr ocr = new RapidOcr();

        public TesseractEngine(string datapath, string language)
        {
            var models = Path.Combine(AppContext.BaseDirectory, "models", "v5");
            ocr.InitModels(
                Path.Combine(models, "ch_PP-OCRv5_mobile_det.onnx"),
                Path.Combine(models, "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx"),
                Path.Combine(models, "latin_PP-OCRv5_rec_mobile_infer.onnx"),
                Path.Combine(models, "ppocrv5_latin_dict.txt"),
                0);
        }

        public Page Process(Pix image)
        {
            return new Page(ocr.Detect(image.Bitmap, RapidOcrOptions.Default, CancellationToken.None));
        }

        public void Dispose()
        {
            ocr.Dispose();
        }
    }

    public class Pix : IDisposable
    {
        internal SKBitmap Bitmap { get; }

        private Pix(SKBitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public static Pix LoadFromMemory(byte[] bytes)
        {
            return new Pix(SKBitmap.Decode(bytes) ?? throw new IOException("The image could not be decoded"));
        }

        public void Dispose()
        {
            Bitmap.Dispose();
        }
    }

    public class Page : IDisposable
    {
        private readonly OcrResult result;

        internal Page(OcrResult result)
        {
            this.result = result;
        }

        /// <summary>
        /// The lines read, top to bottom, each ending in a new line.
        /// </summary>
        public string GetText()
        {
            return string.Concat(result.TextBlocks.Select(block => block.Text + "\n"));
        }

        public void Dispose()
        {
        }
    }
}
