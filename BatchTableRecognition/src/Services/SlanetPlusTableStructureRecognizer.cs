/*
 * Finds the table structure in an image with an ONNX sequence model and returns it as a scored
 * grid of cells. RecognizeAsync lets only one inference run at a time and hands the CPU work to
 * RecognizeCore on the thread pool. RecognizeCore crops a likely table region, builds a normalized
 * square tensor from it and greedily decodes structure tokens against a dictionary read from the
 * model metadata. It reads a box only for cell-opening tokens, rebuilds cells with their spans,
 * widens a header row that came out too short and scores the result. The session is created on
 * first use and released by Dispose.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using BatchTableRecognition.Core.ImageProcessing;
using BatchTableRecognition.Models.TableGrid;
using BatchTableRecognition.Services.Interfaces;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using Rect = OpenCvSharp.Rect;

namespace BatchTableRecognition.Services;

/// <summary>
/// Used as a fallback recognizer; it returns null instead of throwing when the model file or the
/// image is missing.
/// </summary>
public sealed class SlanetPlusTableStructureRecognizer : ITableStructureFallbackRecognizer, IDisposable
{
    /// <summary>
    /// Shared instance that uses the default model path under the application base directory.
    /// </summary>
    public static SlanetPlusTableStructureRecognizer Shared { get; } = new();

    /// <summary>
    /// Side of the square input tensor; the longer image side is scaled to this length and the rest
    /// of the square stays zero.
    /// </summary>
    private const int InputSize = 488;
    /// <summary>
    /// Mean and Std are indexed by the Mat channel order, which is BGR after conversion in
    /// Preprocess.
    /// </summary>
    private static readonly float[] Mean = [0.485f, 0.456f, 0.406f];
    private static readonly float[] Std = [0.229f, 0.224f, 0.225f];

    private readonly string _modelPath;
    /// <summary>
    /// ExecutionAndPublication builds the session once, even when several threads touch it first at
    /// the same moment.
    /// </summary>
    private readonly Lazy<InferenceSession> _session;
    /// <summary>
    /// A single permit, so at most one Run executes on the session at a time.
    /// </summary>
    private readonly SemaphoreSlim _inferenceLock = new(1, 1);

    public SlanetPlusTableStructureRecognizer(string? modelPath = null)
    {
        _modelPath = modelPath ?? Path.Combine(AppContext.BaseDirectory, "models", "table", "slanet-plus.onnx");
        _session = new Lazy<InferenceSession>(CreateSession, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// Only checks that the file exists; a corrupt model still fails later, when the session is
    /// first used.
    /// </summary>
    public bool IsAvailable => File.Exists(_modelPath);

    public async Task<ComplexTableGrid?> RecognizeAsync(Mat image, CancellationToken cancellationToken = default)
    {
        if (!IsAvailable || image == null || image.Empty()) return null;

        // If cancellation fires while waiting, the exception is thrown before the try, so no
        // permit is released that was never taken.
        await _inferenceLock.WaitAsync(cancellationToken);
        try
        {
            // The permit stays held until the thread-pool work finishes, including the
            // cancellation checks inside RecognizeCore.
            return await Task.Run(() => RecognizeCore(image, cancellationToken), cancellationToken);
        }
        finally
        {
            _inferenceLock.Release();
        }
    }

    private ComplexTableGrid? RecognizeCore(Mat image, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The prepared image is always a clone holding crop offsets, so boxes can be shifted back
        // into original-image coordinates.
        using var prepared = PrepareTableRegion(image);
        // The NCHW shape matches the planar layout written by Preprocess.
        var input = new DenseTensor<float>(Preprocess(prepared.Image), [1, 3, InputSize, InputSize]);
        var namedInput = NamedOnnxValue.CreateFromTensor("x", input);
        using var results = _session.Value.Run([namedInput]);
        var structureOutput = results.First(output => output.Name == "save_infer_model/scale_1.tmp_0").AsTensor<float>();
        var boxOutput = results.First(output => output.Name == "save_infer_model/scale_0.tmp_0").AsTensor<float>();
        // The index of each dictionary entry must equal the vocabulary index of the model output:
        // 0 is "sos", then one entry per metadata line, and "eos" is last.
        var characters = _session.Value.ModelMetadata.CustomMetadataMap["character"];
        var dictionary = new List<string> { "sos" };
        dictionary.AddRange(characters.Split('\n'));
        dictionary.Add("eos");

        var sequenceLength = structureOutput.Dimensions[1];
        var vocabulary = structureOutput.Dimensions[2];
        var endIndex = dictionary.IndexOf("eos");
        var decoded = new List<DecodedToken>();
        var confidences = new List<float>();
        // Box outputs are scaled by the crop's longer side, the same side Preprocess mapped to
        // InputSize; for a 976x488 crop, an output of 0.5 becomes 488 px.
        var coordinateScale = Math.Max(prepared.Image.Width, prepared.Image.Height);
        for (var sequence = 0; sequence < sequenceLength; sequence++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var selected = 0;
            var selectedScore = float.MinValue;
            for (var vocab = 0; vocab < vocabulary; vocab++)
            {
                var score = structureOutput[0, sequence, vocab];
                if (score > selectedScore)
                {
                    selectedScore = score;
                    selected = vocab;
                }
            }

            // An end token at step 0 is ignored; at any later step it stops decoding.
            if (sequence > 0 && selected == endIndex) break;
            // Skips "sos", "eos" and any index past the dictionary, so the dictionary lookup below
            // cannot go out of range.
            if (selected <= 0 || selected >= dictionary.Count - 1) continue;

            var token = dictionary[selected];
            // Only the two cell-opening tokens carry a box; DecodeCells drops cells whose box is
            // null.
            var box = token is "<td" or "<td></td>" ? DecodeBox(boxOutput, sequence, coordinateScale, prepared.Image.Size(), prepared.OffsetX, prepared.OffsetY) : null;
            decoded.Add(new DecodedToken(token, box));
            // Holds the raw winning score of each kept token, averaged below as the model
            // confidence.
            confidences.Add(selectedScore);
        }

        var cells = DecodeCells(decoded);
        if (cells.Count < 2) return null;
        RepairCollapsedHeaderRow(cells, 0);
        var grid = ComplexTableGrid.FromCells(cells);
        // Quality is measured against the full image size, which is valid because the boxes
        // already include the crop offsets.
        var quality = TableStructureQualityEvaluator.Evaluate(grid, image.Size());
        var confidence = confidences.Count == 0 ? 0d : confidences.Average();
        grid.DetectionMethod = "slanet-plus";
        // For example, quality 0.8 and confidence 0.9 give 0.52 + 0.315 = 0.835, clamped to [0,
        // 1].
        grid.StructureConfidence = Math.Clamp(quality.Score * 0.65 + confidence * 0.35, 0, 1);
        grid.StructureWarnings = quality.Warnings;
        grid.ShouldTryStructureFallback = quality.ShouldTryFallback;
        return grid;
    }

    /// <summary>
    /// When the first row's median height is below 60% of the median of all other rows, its boxes
    /// are stretched to end at firstRowBottom (the median top of rows[1]) and to start 1.25
    /// reference heights above it, but not above minimumTop. Example: reference 20, header 8,
    /// firstRowBottom 100 gives headerTop 75, and every header box becomes Y 75, height 25.
    /// </summary>
    private static void RepairCollapsedHeaderRow(List<TableCell> cells, int minimumTop)
    {
        var rows = cells.GroupBy(cell => cell.RowIndex).OrderBy(group => group.Key).Select(group => group.ToList()).ToList();
        // Needs at least three rows and two header cells, so the reference height comes from more
        // than one row.
        if (rows.Count < 3 || rows[0].Count < 2) return;
        var firstHeight = Median(rows[0].Select(cell => cell.BoundingBox.Height));
        var referenceHeight = Median(rows.Skip(1).SelectMany(row => row).Select(cell => cell.BoundingBox.Height));
        if (referenceHeight < 8 || firstHeight >= referenceHeight * 0.6) return;
        var firstRowBottom = (int)Math.Round(Median(rows[1].Select(cell => cell.BoundingBox.Top)));
        var headerTop = Math.Max(minimumTop, firstRowBottom - (int)Math.Round(referenceHeight * 1.25));
        // Skips when there is no room above; with firstRowBottom 10 and reference 20, headerTop is
        // 0 and a height of 10 is below 16.
        if (firstRowBottom - headerTop < referenceHeight * 0.8) return;
        foreach (var header in rows[0])
        {
            var box = header.BoundingBox;
            header.BoundingBox = new Rect(box.X, headerTop, box.Width, firstRowBottom - headerTop);
        }
    }

    /// <summary>
    /// Returns 0 on empty input and averages the two middle values on even counts: {4, 8, 10, 20}
    /// gives 9.
    /// </summary>
    private static double Median(IEnumerable<int> values)
    {
        var sorted = values.OrderBy(value => value).ToArray();
        if (sorted.Length == 0) return 0;
        var middle = sorted.Length / 2;
        return sorted.Length % 2 == 0 ? (sorted[middle - 1] + sorted[middle]) / 2.0 : sorted[middle];
    }

    private InferenceSession CreateSession()
    {
        var options = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR,
            InterOpNumThreads = 1,
            IntraOpNumThreads = Math.Max(1, Math.Min(4, Environment.ProcessorCount))
        };
        return new InferenceSession(_modelPath, options);
    }

    /// <summary>
    /// Writes a planar CHW float array, scaled so the longer side is 488. A 1000x500 image becomes
    /// 488x244, and rows 244 to 487 of every channel stay 0.
    /// </summary>
    private static float[] Preprocess(Mat source)
    {
        using var color = source.Channels() == 3 ? source.Clone() : new Mat();
        if (source.Channels() == 1) Cv2.CvtColor(source, color, ColorConversionCodes.GRAY2BGR);
        else if (source.Channels() == 4) Cv2.CvtColor(source, color, ColorConversionCodes.BGRA2BGR);

        var scale = InputSize / (double)Math.Max(color.Height, color.Width);
        // Truncation can shrink a side to zero, so each side is kept at no less than 1 pixel.
        var resizedHeight = Math.Max(1, (int)(color.Height * scale));
        var resizedWidth = Math.Max(1, (int)(color.Width * scale));
        using var resized = new Mat();
        Cv2.Resize(color, resized, new Size(resizedWidth, resizedHeight), 0, 0, InterpolationFlags.Linear);
        var output = new float[3 * InputSize * InputSize];
        var channelSize = InputSize * InputSize;
        for (var y = 0; y < resizedHeight; y++)
        {
            for (var x = 0; x < resizedWidth; x++)
            {
                // Reads three 8-bit channels per pixel.
                var pixel = resized.At<Vec3b>(y, x);
                var destination = y * InputSize + x;
                for (var channel = 0; channel < 3; channel++)
                    output[channel * channelSize + destination] = (pixel[channel] / 255f - Mean[channel]) / Std[channel];
            }
        }
        return output;
    }

    /// <summary>
    /// Reads eight values as alternating x,y normalized coordinates, takes their axis-aligned
    /// envelope, scales it and shifts it by the crop offset. Example: x values 0.1 to 0.3 with
    /// scale 500 give left 50 and right 150. All-zero values mean no box.
    /// </summary>
    private static Rect? DecodeBox(Tensor<float> tensor, int sequence, double coordinateScale, Size imageSize, int offsetX, int offsetY)
    {
        var values = new float[8];
        var hasValue = false;
        for (var index = 0; index < values.Length; index++)
        {
            values[index] = tensor[0, sequence, index];
            hasValue |= Math.Abs(values[index]) > float.Epsilon;
        }
        if (!hasValue) return null;
        var left = Math.Clamp((int)Math.Floor(values.Where((_, index) => index % 2 == 0).Min() * coordinateScale), 0, imageSize.Width - 1);
        // The lower bound of left + 1 keeps the width at 1 or more even when scaled coordinates
        // collapse; bottom does the same for height.
        var right = Math.Clamp((int)Math.Ceiling(values.Where((_, index) => index % 2 == 0).Max() * coordinateScale), left + 1, imageSize.Width);
        var top = Math.Clamp((int)Math.Floor(values.Where((_, index) => index % 2 == 1).Min() * coordinateScale), 0, imageSize.Height - 1);
        var bottom = Math.Clamp((int)Math.Ceiling(values.Where((_, index) => index % 2 == 1).Max() * coordinateScale), top + 1, imageSize.Height);
        return new Rect(left + offsetX, top + offsetY, right - left, bottom - top);
    }

    private static PreparedImage PrepareTableRegion(Mat image)
    {
        // Tries ruled lines first, then clustered text blocks, and falls back to the whole image.
        var region = TryFindHorizontalLineRegion(image)
            ?? TryFindTextBlockRegion(image)
            ?? new Rect(0, 0, image.Width, image.Height);

        if (region.X == 0 && region.Y == 0 && region.Width == image.Width && region.Height == image.Height)
            return new PreparedImage(image.Clone(), 0, 0);

        // The ROI Mat shares pixels with the source, so it is cloned before the using releases its
        // header.
        using var cropped = new Mat(image, region);
        return new PreparedImage(cropped.Clone(), region.X, region.Y);
    }

    /// <summary>
    /// Otsu inverse thresholding makes dark ink nonzero, and an erode then dilate with a wide,
    /// one-pixel-tall kernel keeps only horizontal runs at least minimumLineLength long. Rows
    /// holding enough of those pixels are merged into line positions, and at least two lines are
    /// required.
    /// </summary>
    private static Rect? TryFindHorizontalLineRegion(Mat image)
    {
        using var gray = new Mat();
        using var binary = new Mat();
        using var horizontal = new Mat();
        if (image.Channels() == 1) image.CopyTo(gray);
        else Cv2.CvtColor(image, gray, ColorConversionCodes.BGR2GRAY);
        Cv2.Threshold(gray, binary, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);

        // A 900-pixel-wide image gives a 30-pixel minimum run; 12 is the floor for narrow images.
        var minimumLineLength = Math.Max(12, image.Width / 30);
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(minimumLineLength, 1));
        Cv2.Erode(binary, horizontal, kernel);
        Cv2.Dilate(horizontal, horizontal, kernel);

        // For a 900-pixel width, a row needs 225 line pixels to count.
        var minimumRowPixels = Math.Max(40, (int)(image.Width * 0.25));
        var rows = CollapseRuns(Enumerable.Range(0, image.Height)
            .Where(y => CountNonZeroRow(horizontal, y) >= minimumRowPixels));
        if (rows.Count < 2) return null;

        var activeColumns = Enumerable.Range(0, image.Width)
            .Where(x => CountNonZeroColumn(horizontal, x) > 0)
            .ToArray();
        if (activeColumns.Length == 0) return null;

        var left = activeColumns[0];
        var right = activeColumns[^1];
        var top = rows[0];
        var bottom = rows[^1];
        // Rejects line groups spanning less than 35% of the width or 12% of the height.
        if (right - left < image.Width * 0.35 || bottom - top < image.Height * 0.12) return null;

        var horizontalPadding = Math.Max(6, (int)((right - left) * 0.02));
        var verticalPadding = Math.Max(6, (int)((bottom - top) * 0.05));
        return ClampRegion(left - horizontalPadding, top - verticalPadding, right + horizontalPadding, bottom + verticalPadding, image.Size());
    }

    /// <summary>
    /// Dilates the ink with a 5x3 element so characters merge into blobs, then groups blob boxes
    /// into rows by vertical centre. It chains rows whose centres lie within a gap limit and
    /// returns the padded envelope of the longest chain.
    /// </summary>
    private static Rect? TryFindTextBlockRegion(Mat image)
    {
        using var gray = new Mat();
        using var binary = new Mat();
        using var connected = new Mat();
        if (image.Channels() == 1) image.CopyTo(gray);
        else Cv2.CvtColor(image, gray, ColorConversionCodes.BGR2GRAY);
        Cv2.Threshold(gray, binary, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);

        using var element = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(5, 3));
        Cv2.Dilate(binary, connected, element);
        Cv2.FindContours(connected, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        var boxes = contours.Select(Cv2.BoundingRect)
            .Where(box => box.Width >= 4 && box.Height >= 5 && box.Width * box.Height >= 30)
            .ToList();
        // Fewer than six usable blobs is too little evidence for a table.
        if (boxes.Count < 6) return null;

        // Takes the upper-middle element without averaging.
        var medianHeight = boxes.Select(box => box.Height).OrderBy(value => value).ElementAt(boxes.Count / 2);
        // A median height of 12 gives a tolerance of 9.6; small text uses the floor of 8.
        var rowTolerance = Math.Max(8, medianHeight * 0.8);
        var rows = new List<List<Rect>>();
        foreach (var box in boxes.OrderBy(box => box.Y + box.Height / 2.0))
        {
            var centerY = box.Y + box.Height / 2.0;
            // Compares against each row's running average centre; the first row created that is
            // close enough wins.
            var row = rows.FirstOrDefault(candidate => Math.Abs(candidate.Average(item => item.Y + item.Height / 2.0) - centerY) <= rowTolerance);
            if (row == null) rows.Add([box]);
            else row.Add(box);
        }

        var rowCenters = rows.Where(row => row.Count >= 2)
            .OrderBy(row => row.Average(box => box.Y + box.Height / 2.0))
            .Select(row => row.Average(box => box.Y + box.Height / 2.0))
            .ToList();
        if (rowCenters.Count < 2) return null;
        var gaps = rowCenters.Zip(rowCenters.Skip(1), (previous, current) => current - previous)
            .Where(gap => gap > 0)
            .OrderBy(gap => gap)
            .ToList();
        // If every gap is zero, the gap is estimated from text height instead.
        var medianGap = gaps.Count == 0 ? medianHeight * 2.5 : gaps[gaps.Count / 2];
        // For example, a median gap of 40 allows up to 46 between neighbouring rows before a new
        // chain starts.
        var sequenceGapLimit = Math.Max(30, medianGap * 1.15);
        var sequences = new List<List<List<Rect>>>();
        // Single-blob rows also take part in chaining here, although they were left out when
        // computing the gaps.
        foreach (var row in rows)
        {
            var rowCenter = row.Average(box => box.Y + box.Height / 2.0);
            if (sequences.Count == 0)
            {
                sequences.Add([row]);
                continue;
            }
            var sequence = sequences[^1];
            var previousCenter = sequence[^1].Average(box => box.Y + box.Height / 2.0);
            if (rowCenter - previousCenter <= sequenceGapLimit) sequence.Add(row);
            else sequences.Add([row]);
        }
        // Ties in row count are broken by the total number of blobs.
        var largestSequence = sequences.OrderByDescending(sequence => sequence.Count).ThenByDescending(sequence => sequence.Sum(row => row.Count)).First();
        if (largestSequence.Count < 2) return null;
        var blockBoxes = largestSequence.SelectMany(row => row).ToList();
        var padding = Math.Max(8, medianHeight);
        return ClampRegion(blockBoxes.Min(box => box.Left) - padding, blockBoxes.Min(box => box.Top) - padding,
            blockBoxes.Max(box => box.Right) + padding, blockBoxes.Max(box => box.Bottom) + padding, image.Size());
    }

    /// <summary>
    /// Clamps edges into the image and keeps width and height at 1 or more; a left edge of -5
    /// becomes 0.
    /// </summary>
    private static Rect ClampRegion(int left, int top, int right, int bottom, Size size)
    {
        left = Math.Clamp(left, 0, size.Width - 1);
        top = Math.Clamp(top, 0, size.Height - 1);
        right = Math.Clamp(right, left + 1, size.Width);
        bottom = Math.Clamp(bottom, top + 1, size.Height);
        return new Rect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Replaces each run of consecutive integers with its rounded mean: 10,11,12,40,41 gives 11 and
    /// 40, since Math.Round(40.5) rounds to even.
    /// </summary>
    private static List<int> CollapseRuns(IEnumerable<int> coordinates)
    {
        var result = new List<int>();
        var current = new List<int>();
        foreach (var coordinate in coordinates)
        {
            if (current.Count == 0 || coordinate == current[^1] + 1) current.Add(coordinate);
            else
            {
                result.Add((int)Math.Round(current.Average()));
                current.Clear();
                current.Add(coordinate);
            }
        }
        if (current.Count > 0) result.Add((int)Math.Round(current.Average()));
        return result;
    }

    private static int CountNonZeroRow(Mat image, int y)
    {
        using var row = image.Row(y);
        return Cv2.CountNonZero(row);
    }

    private static int CountNonZeroColumn(Mat image, int x)
    {
        using var column = image.Col(x);
        return Cv2.CountNonZero(column);
    }

    /// <summary>
    /// Walks the tokens as HTML: "&lt;tr&gt;" starts a row, "&lt;td&gt;&lt;/td&gt;" adds a 1x1
    /// cell, and "&lt;td" opens a pending cell. Span attribute tokens fill the pending cell, and
    /// "&gt;" adds it. Tokens before the first "&lt;tr&gt;" are ignored.
    /// </summary>
    private static List<TableCell> DecodeCells(IReadOnlyList<DecodedToken> tokens)
    {
        var cells = new List<TableCell>();
        var occupied = new HashSet<(int Row, int Column)>();
        var currentRow = -1;
        PendingCell? pending = null;

        foreach (var token in tokens)
        {
            switch (token.Text)
            {
                case "<tr>":
                    currentRow++;
                    // A cell left open at a new row is dropped.
                    pending = null;
                    break;
                case "<td></td>":
                    if (currentRow >= 0 && token.Box is { } emptyBox)
                        AddCell(currentRow, 1, 1, emptyBox, cells, occupied);
                    break;
                case "<td":
                    // A "<td" without a box clears pending, so its attributes and closing ">" are
                    // ignored.
                    pending = currentRow >= 0 && token.Box is { } openingBox ? new PendingCell(openingBox) : null;
                    break;
                case ">":
                    if (currentRow >= 0 && pending != null)
                    {
                        AddCell(currentRow, pending.RowSpan, pending.ColumnSpan, pending.Box, cells, occupied);
                        pending = null;
                    }
                    break;
                default:
                    if (pending == null) break;
                    if (TryParseSpan(token.Text, "colspan", out var columnSpan)) pending.ColumnSpan = columnSpan;
                    else if (TryParseSpan(token.Text, "rowspan", out var rowSpan)) pending.RowSpan = rowSpan;
                    break;
            }
        }

        return cells;
    }

    /// <summary>
    /// Puts the cell in the first free column of the row, scanning from 0, so spans from earlier
    /// rows push it right. A rowspan-2 cell at (0,0) also takes (1,0), so the first cell of row 1
    /// lands in column 1.
    /// </summary>
    private static void AddCell(int row, int rowSpan, int columnSpan, Rect box, ICollection<TableCell> cells, ISet<(int Row, int Column)> occupied)
    {
        var column = 0;
        while (occupied.Contains((row, column))) column++;
        // Spans below 1 are raised to 1 before they mark occupied slots.
        rowSpan = Math.Max(1, rowSpan);
        columnSpan = Math.Max(1, columnSpan);
        cells.Add(new TableCell
        {
            RowIndex = row,
            ColumnIndex = column,
            RowSpan = rowSpan,
            ColumnSpan = columnSpan,
            BoundingBox = box,
            Text = string.Empty
        });
        for (var rowOffset = 0; rowOffset < rowSpan; rowOffset++)
            for (var columnOffset = 0; columnOffset < columnSpan; columnOffset++)
                occupied.Add((row + rowOffset, column + columnOffset));
    }

    /// <summary>
    /// Matches name="digits"; with no match the group is empty and TryParse fails, as it does for
    /// values too large for int.
    /// </summary>
    private static bool TryParseSpan(string token, string name, out int span)
    {
        var match = Regex.Match(token, name + "=\"(?<value>\\d+)\"");
        return int.TryParse(match.Groups["value"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out span);
    }

    public void Dispose()
    {
        // Disposes the session only if it was created, so disposal never loads the model.
        if (_session.IsValueCreated) _session.Value.Dispose();
        _inferenceLock.Dispose();
    }

    private sealed record DecodedToken(string Text, Rect? Box);

    /// <summary>
    /// Owns the cropped Mat and the offsets that map crop coordinates back to the source image.
    /// </summary>
    private sealed class PreparedImage : IDisposable
    {
        public PreparedImage(Mat image, int offsetX, int offsetY)
        {
            Image = image;
            OffsetX = offsetX;
            OffsetY = offsetY;
        }

        public Mat Image { get; }
        public int OffsetX { get; }
        public int OffsetY { get; }

        public void Dispose() => Image.Dispose();
    }

    /// <summary>
    /// Spans default to 1 until span attribute tokens change them.
    /// </summary>
    private sealed class PendingCell(Rect box)
    {
        public Rect Box { get; } = box;
        public int RowSpan { get; set; } = 1;
        public int ColumnSpan { get; set; } = 1;
    }
}
