using System.IO;
using Windows.Data.Pdf;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using UglyToad.PdfPig.Content;

namespace EvChargeTracker.Wpf.Infrastructure;

public static class InvoiceReader
{
    public const int MaxBytes = 15 * 1024 * 1024;
    public static readonly string[] Extensions = [".pdf", ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp"];

    public static bool IsPdf(string fileName) => Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the text of an invoice. A digital PDF invoice already holds its
    /// characters; scans and images are read by OCR.
    /// </summary>
    public static Task<InvoiceText> ReadAsync(byte[] content, string fileName) => Task.Run(async () =>
    {
        if (IsPdf(fileName))
        {
            var text = ReadTextLayer(content);
            // A PDF with too little text of its own is treated as a scan and passed on to OCR. A
            // text layer that is present is preferred, since OCR can misread characters.
            if (HasText(text)) return new InvoiceText(text, false, false);
        }

        var engine = CreateEngine();
        // When no OCR engine can be created, the result is empty text with both flags set, and the
        // file is not read at all.
        if (engine is null) return new InvoiceText("", true, true);

        var ocrText = IsPdf(fileName)
            ? await OcrPdfAsync(engine, content)
            : await OcrImageAsync(engine, content);
        return new InvoiceText(ocrText, true, false);
    });

    /// <summary>Whether a PDF has a noteworthy text of its own - otherwise it is a scan.</summary>
    private static bool HasText(string text) => text.Count(char.IsLetterOrDigit) >= 40;

    /// <summary>
    /// The characters of a digital PDF invoice, page by page, ordered into lines by
    /// their position. If the file cannot be read, the text stays empty.
    /// </summary>
    private static string ReadTextLayer(byte[] content)
    {
        try
        {
            using var document = UglyToad.PdfPig.PdfDocument.Open(content);
            var lines = new List<string>();
            foreach (var page in document.GetPages())
            {
                var words = page.GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text))
                    .Select(w => new PlacedWord(w.Text, w.BoundingBox.Left,
                        -w.BoundingBox.Bottom, Math.Max(1, w.BoundingBox.Height)));
                lines.AddRange(ToLines(words));
                // An empty line separates one page from the next, in the same way as in OCR
                // output.
                lines.Add("");
            }
            return string.Join("\n", lines);
        }
        catch (Exception)
        {
            // A damaged or encrypted PDF yields empty text, and the caller then falls back to OCR.
            return "";
        }
    }

    /// <summary>
    /// Line detection by baseline: a word belongs to the existing line whose
    /// baseline lies at most half the smaller text height (at least 2) from its
    /// own, otherwise a new line starts. Lines are output from top to bottom,
    /// the words of a line from left to right.
    /// </summary>
    private static List<string> ToLines(IEnumerable<PlacedWord> words)
    {
        List<(double Bottom, double Height, List<PlacedWord> Words)> lines = [];
        // Sorting by baseline first means each line is opened by its topmost word, so later words
        // are compared against a stable baseline.
        foreach (var word in words.OrderBy(w => w.Bottom))
        {
            // A word joins the first line whose baseline lies within half the smaller height, but
            // never less than 2 units. Example: heights 10 and 12 allow a gap of 5, so baselines
            // 100 and 104 share a line while 100 and 106 do not.
            int index = lines.FindIndex(l => Math.Abs(l.Bottom - word.Bottom) <= Math.Max(2, Math.Min(l.Height, word.Height) * 0.5));
            if (index < 0)
            {
                lines.Add((word.Bottom, word.Height, [word]));
                continue;
            }
            lines[index].Words.Add(word);
        }
        return lines.OrderBy(r => r.Bottom).Select(r => string.Join(" ", r.Words.OrderBy(w => w.Left).Select(w => w.Text))).ToList();
    }

    /// <summary>
    /// A word with its position on the page: the bottom orders the lines,
    /// the height decides how far a baseline may differ.
    /// </summary>
    private sealed record PlacedWord(string Text, double Left, double Bottom, double Height);

    private static OcrEngine? CreateEngine()
    {
        try
        {
            // The user's profile languages are tried first, then German, then English; null means
            // none of them is available.
            return (OcrEngine.TryCreateFromUserProfileLanguages()
                    ?? OcrEngine.TryCreateFromLanguage(new Language("de-DE")))
                   ?? OcrEngine.TryCreateFromLanguage(new Language("en-US"));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Renders the pages of a PDF one after another and reads them by OCR.</summary>
    private static async Task<string> OcrPdfAsync(OcrEngine engine, byte[] content)
    {
        using var source = await ToStreamAsync(content);
        var document = await PdfDocument.LoadFromStreamAsync(source);
        var lines = new List<string>();
        for (uint pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
        {
            using var page = document.GetPage(pageIndex);
            // Scaled to what the OCR engine can take - invoice PDFs are small or huge
            // depending on who made them, and the print has to stay readable.
            var scale = Math.Min(3.125, OcrEngine.MaxImageDimension
                                        / Math.Max(page.Size.Width, page.Size.Height));
            var options = new PdfPageRenderOptions
            {
                DestinationWidth = (uint)Math.Max(1, page.Size.Width * scale),
                DestinationHeight = (uint)Math.Max(1, page.Size.Height * scale)
            };
            using var image = new InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(image, options);
            lines.AddRange(await RecognizeAsync(engine, image));
            lines.Add("");
        }
        return string.Join("\n", lines);
    }

    private static async Task<string> OcrImageAsync(OcrEngine engine, byte[] content)
    {
        using var image = await ToStreamAsync(content);
        var lines = await RecognizeAsync(engine, image);
        return string.Join("\n", lines);
    }

    private static async Task<List<string>> RecognizeAsync(OcrEngine engine, IRandomAccessStream image)
    {
        // A stream handed in here may still sit at its end after rendering, and the decoder reads
        // from the current position.
        image.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(image);

        // The OCR engine takes images only up to its maximum edge length;
        // larger images are therefore scaled down while decoding.
        var maximum = OcrEngine.MaxImageDimension;
        var transform = new BitmapTransform();
        var largest = Math.Max(decoder.PixelWidth, decoder.PixelHeight);
        // Both edges are scaled by the same ratio, so the aspect ratio is kept. Example:
        // 20000x10000 with a 10000 limit becomes 10000x5000.
        if (largest > maximum)
        {
            var ratio = maximum / (double)largest;
            transform.ScaledWidth = (uint)(decoder.PixelWidth * ratio);
            transform.ScaledHeight = (uint)(decoder.PixelHeight * ratio);
        }
        using var bitmap = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
        var result = await engine.RecognizeAsync(bitmap);
        return ToLines(result.Lines.SelectMany(l => l.Words)
            .Select(w => new PlacedWord(w.Text, w.BoundingRect.X, w.BoundingRect.Y + w.BoundingRect.Height,
                Math.Max(1, w.BoundingRect.Height))));
    }

    /// <summary>
    /// Renders each page of a PDF as a PNG; an image is returned unchanged.
    /// </summary>
    public static Task<List<byte[]>> RenderPagesAsync(byte[] content, string fileName,
        double dpi = 150) => Task.Run(async () =>
    {
        var pages = new List<byte[]>();
        if (!IsPdf(fileName))
        {
            pages.Add(content);
            return pages;
        }
        try
        {
            using var source = await ToStreamAsync(content);
            var document = await PdfDocument.LoadFromStreamAsync(source);
            for (uint i = 0; i < document.PageCount; i++)
            {
                using var page = document.GetPage(i);
                var options = new PdfPageRenderOptions
                {
                    DestinationWidth = (uint)Math.Max(1, page.Size.Width * dpi / 96),
                    DestinationHeight = (uint)Math.Max(1, page.Size.Height * dpi / 96)
                };
                using var stream = new InMemoryRandomAccessStream();
                await page.RenderToStreamAsync(stream, options);
                // The rendered PNG has to be copied out of the stream before the stream is
                // disposed at the end of the loop pass.
                var bytes = new byte[stream.Size];
                using var reader = new DataReader(stream.GetInputStreamAt(0));
                await reader.LoadAsync((uint)stream.Size);
                reader.ReadBytes(bytes);
                pages.Add(bytes);
            }
        }
        catch (Exception)
        {
            // The preview is optional; pages already rendered are kept.
        }
        return pages;
    });

    private static async Task<InMemoryRandomAccessStream> ToStreamAsync(byte[] content)
    {
        var stream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(stream))
        {
            writer.WriteBytes(content);
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detaching keeps the stream open when the writer is disposed; without it, disposing
            // the writer would also close the stream that is returned.
            writer.DetachStream();
        }
        // The writer leaves the position at the end of the data, so it is reset before the stream
        // is read.
        stream.Seek(0);
        return stream;
    }
}
