/*
 * Finds table cells whose OCR text reads as a power of ten with an unsigned exponent, such as
 * "2.5×10³", while the pixels show a raised exponent with a small dash before it. Measure does the
 * pixel check on a padded crop around the cell's words. RecoverAsync re-reads crops that show the
 * dash at two scales and rewrites the cell only when both readings agree on the negative form.
 * ApplyReviewWarnings marks cells that still show an unsigned raised exponent, judged from pixels
 * or from word boxes, for manual review.
 */
using System.Text.RegularExpressions;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using OpenCvSharp;

namespace BatchTableRecognition.Core.OCR;

internal static class ScientificExponentRecovery
{
    /// <summary>
    /// Accepts the flattened text only: a mantissa, "×10", an optional caret, an optional sign and
    /// a power of 1–3 digits. The 50 ms timeout bounds matching time.
    /// </summary>
    private static readonly Regex Formula = new(@"^(?<mantissa>[+-]?\d+(?:\.\d+)?)×10\^?(?<sign>[+-]?)(?<power>\d{1,3})$",
        RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(50));
    /// <summary>
    /// Drops all whitespace and maps superscript digits and the Unicode or superscript minus and
    /// plus to ASCII, so "10⁻³ " becomes "10-3".
    /// </summary>
    private static string Normalize(string text) => string.Concat(text.Where(c=>!char.IsWhiteSpace(c)).Select(c=>
    {
        int sup = "⁰¹²³⁴⁵⁶⁷⁸⁹".IndexOf(c);
        return sup >= 0 ? (char)('0' + sup) : c is '−' or '⁻' ? '-' : c is '⁺' ? '+' : c;
    }));
    internal static async Task RecoverAsync(Mat image, ComplexTableGrid grid, IOcrEngine engine,
        OcrRecoverySession session, CancellationToken token)
    {
        session.ValidateEngine(engine);
        // Caps re-recognition at eight cells per grid; cells without dash evidence don't count
        // toward the cap.
        int tries = 0;
        foreach (var cell in grid.Cells)
        {
            token.ThrowIfCancellationRequested();
            Evidence? evidence = Measure(image,cell);
            if (evidence?.Minus != true) continue;
            if (++tries > 8) break;
            try
            {
                using Mat crop = new(image, evidence.Crop);
                // Each slot leaves a 64 px margin around the 3× rendering. A 100×30 crop gives
                // 428×218 slots, and two stacked make 186,608 pixels, which is under the cap.
                int width = crop.Width * 3 + 128, height = crop.Height * 3 + 128;
                if ((long)width * height * 2 > 1_000_000) continue;
                using Mat composite = new(height * 2, width, image.Type(), Scalar.White);
                OpenCvSharp.Rect[] regions=new OpenCvSharp.Rect[2];
                for (int i = 0; i < 2; i++)
                {
                    // Slot 0 holds the 2× rendering and slot 1 the 3×, each placed at offset (64,
                    // 64) inside its slot.
                    int scale = i + 2;
                    using Mat scaled = new();
                    Cv2.Resize(crop, scaled, new Size(), scale, scale, InterpolationFlags.Cubic);
                    regions[i]=new(0,i*height,width,height);
                    Rect item = new(64, i * height + 64, scaled.Width, scaled.Height);
                    using Mat target = new(composite, item);
                    scaled.CopyTo(target);
                }
                // One OCR call reads both renderings; ReadVote then splits the words by slot.
                var words=await session.RecognizeAsync(composite.ImEncode(), token,false,cell);
                var values=regions.Select(p=>ReadVote(words,p)).ToArray();
                if(values.Any(v=>v==null))continue;
                string expected=$"{evidence.Mantissa}×10-{evidence.Power}";
                // Both votes must equal the normalized negative form exactly, e.g. "2.5×10-3"; a
                // caret or other digits reject the cell.
                if(values.Any(v=>v!.Value.Text!=expected))continue;
                double confidence=values.Min(v=>v!.Value.Confidence);
                // The stored text uses spaces and U+2212, with the weaker of the two confidences.
                grid.SetVerifiedCellCompletion(cell,$"{evidence.Mantissa} × 10−{evidence.Power}",confidence);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { System.Diagnostics.Trace.TraceWarning("指数符号局部复识失败，保留原结果：" + ex.Message); }
        }
    }

    /// <summary>
    /// A cell is flagged when Measure finds a raised unsigned exponent, with or without a dash, or
    /// when the word boxes show one. The note is appended only if absent, so repeated calls don't
    /// duplicate it.
    /// </summary>
    internal static void ApplyReviewWarnings(Mat image, IEnumerable<TableCell> cells)
    {
        foreach (var cell in cells)
            if (Measure(image, cell) != null || HasRaisedWordCandidate(cell))
            {
                cell.IsAbnormal = true;
                if (!cell.Error.Contains("指数符号尚未确认，请对照原图复核;", StringComparison.Ordinal))
                    cell.Error += "指数符号尚未确认，请对照原图复核;";
            }
    }
    private static bool HasRaisedWordCandidate(TableCell cell)
    {
        // Same eligibility as Measure, except at least two words are needed: a base and an
        // exponent.
        if (cell.IsReviewed || cell.HasDiagonalHeader || cell.RowSpan != 1 || cell.ColumnSpan != 1 ||
            cell.Text.Length > 80 || cell.Text.Contains('\n') ||
            cell.Words.Count is < 2 or > 4 || cell.Words.Any(w=>w.IsSplitChar)) return false;
        Match match = Formula.Match(Normalize(cell.Text));
        if (!match.Success || match.Groups["sign"].Length != 0) return false;
        OcrWord[] ordered=[.. cell.Words.OrderBy(w=>w.BoundingBox.Left)];
        Rect baseBox=ordered[0].BoundingBox,exponentBox=ordered[^1].BoundingBox;
        // For a base box 20 px tall, the rightmost word must read the power digits, be 6–17 px
        // tall, start right of the base, sit above its top and end at least 3.6 px above its
        // bottom.
        return Normalize(ordered[^1].Text)==match.Groups["power"].Value&&baseBox.Height>=10&&exponentBox.Left>=baseBox.Right&&
            exponentBox.Height>=baseBox.Height*.30&&exponentBox.Height<=baseBox.Height*.85&&exponentBox.Top<baseBox.Top&&
            exponentBox.Bottom<=baseBox.Bottom-baseBox.Height*.18;
    }
    private static (string Text,double Confidence)? ReadVote(List<OcrWord> words,Rect paint)
    {
        // Words join a slot by any overlap, and the vote fails if any of them spills outside it.
        var group = words.Where(w=>(w.BoundingBox & paint).Width>0&&(w.BoundingBox & paint).Height>0)
            .OrderBy(w=>w.BoundingBox.X).ToArray();
        if (group.Length is < 1 or > 4 || group.Any(w=>(w.BoundingBox & paint)!=w.BoundingBox||
            !w.HasConfidence||!double.IsFinite(w.Confidence)||w.Confidence<.8||w.Confidence>1)) return null;
        string value=Normalize(string.Concat(group.Select(w=>w.Text)));
        return Formula.IsMatch(value)?(value,group.Min(w=>w.Confidence)):null;
    }
    private static Evidence? Measure(Mat image, TableCell cell)
    {
        // Only unreviewed single-line cells with no span or diagonal header, and with 1–4 unsplit
        // words, are measured.
        if (cell.IsReviewed||cell.HasDiagonalHeader||cell.RowSpan!=1||cell.ColumnSpan!=1||cell.Text.Length>80||
            cell.Text.Contains('\n')||cell.Words.Count is <1 or >4||cell.Words.Any(w=>w.IsSplitChar)) return null;
        Match match=Formula.Match(Normalize(cell.Text));
        // An explicit sign in the text means no minus is missing.
        if(!match.Success||match.Groups["sign"].Length!=0)return null;
        Rect bounds=cell.BoundingBox&new Rect(0,0,image.Width,image.Height);
        if (bounds.Width<12||bounds.Height<12) return null;
        // Insetting by 2 px keeps the cell's border lines out of the crop.
        Rect cellInterior=new(bounds.X+2,bounds.Y+2,bounds.Width-4,bounds.Height-4);
        if(cell.Words.Any(w=>w.BoundingBox.Width<1||w.BoundingBox.Height<1||
            (w.BoundingBox & bounds)!=w.BoundingBox))return null;
        int left=cell.Words.Min(w=>w.BoundingBox.Left),right=cell.Words.Max(w=>w.BoundingBox.Right);
        int top=cell.Words.Min(w=>w.BoundingBox.Top),bottom=cell.Words.Max(w=>w.BoundingBox.Bottom);
        Rect crop=new Rect(left-6,top-6,right-left+12,bottom-top+12) & cellInterior;
        if (crop.Width<20||crop.Height<10||crop.Width>700||crop.Height>160) return null;
        using Mat region=new(image,crop);
        using Mat gray=new();
        if(region.Channels()==1)region.CopyTo(gray);else Cv2.CvtColor(region,gray,ColorConversionCodes.BGR2GRAY);
        using Mat bin=new();
        // Otsu with inversion makes ink the nonzero foreground that the labelling counts.
        Cv2.Threshold(gray,bin,0,255,ThresholdTypes.Otsu|ThresholdTypes.BinaryInv);
        using Mat labels=new(),stats=new(),centroids=new();
        int n=Cv2.ConnectedComponentsWithStats(bin,labels,stats,centroids,PixelConnectivity.Connectivity8);
        List<Rect> inks=[];
        // Label 0 is background. Any component touching the crop edge may be cut off, so it aborts
        // the measurement.
        for (int i=1;i<n;i++)
            if(stats.At<int>(i,(int)ConnectedComponentsTypes.Area)>=2)
            {
                Rect b=new(stats.At<int>(i,(int)ConnectedComponentsTypes.Left),stats.At<int>(i,(int)ConnectedComponentsTypes.Top),stats.At<int>(i,(int)ConnectedComponentsTypes.Width),stats.At<int>(i,(int)ConnectedComponentsTypes.Height));
                if(b.Left==0||b.Top==0||b.Right==crop.Width||b.Bottom==crop.Height)return null;
                inks.Add(b);
            }
        if(inks.Count is<5 or>35)return null;
        // The height filter keeps a thin dash out of the glyph sequence. The last powerCount
        // glyphs are the exponent, and at least four must precede them, as in "1×10".
        Rect[] ink=[.. inks.Where(b=>b.Height>=4&&b.Width>=2).OrderBy(b=>b.Left)];
        int powerCount=match.Groups["power"].Length;
        if(ink.Length<powerCount+4)return null;
        Rect[] exponent=[.. ink.TakeLast(powerCount)];Rect[] body=[.. ink.SkipLast(powerCount)];
        double height=body.Max(b=>b.Height);int baseline=body.Max(b=>b.Bottom);
        int bodyTop=body.Min(b=>b.Top),bodyRight=body.Max(b=>b.Right),expLeft=exponent.Min(b=>b.Left);
        // With a tallest body glyph of 20 px, each exponent glyph must be 6–17 px tall, end at
        // least 3.6 px above the baseline and start at most 14 px above the body top. The gap to
        // the body must be 0–32 px.
        if(height<10||exponent.Any(b=>b.Height<height*.30||b.Height>height*.85||
            b.Bottom>baseline-height*.18||b.Top<bodyTop-height*.70)||
            expLeft<bodyRight||expLeft-bodyRight>height*1.6)return null;
        double exponentMid=exponent.Average(b=>b.Y+b.Height/2.0);
        // Searches all components, including the thin ones dropped above, and requires exactly one
        // of them between the body and the exponent.
        Rect[] minusCandidates=[.. inks.Where(b=>b.Left>=bodyRight&&b.Right<=expLeft)];
        // For a height of 20, the dash must be 4–20 px wide, at most 4 px tall and at least three
        // times wider than tall, with its centre within 5 px of the exponent's mean centre.
        bool hasMinus=minusCandidates.Length==1&&
            minusCandidates[0].Width>=Math.Max(3,height*.20)&&
            minusCandidates[0].Width<=height&&
            minusCandidates[0].Height<=Math.Max(2,height*.20)&&
            minusCandidates[0].Width>=minusCandidates[0].Height*3&&
            Math.Abs(minusCandidates[0].Y+minusCandidates[0].Height/2.0-exponentMid)<=height*.25;
        // Evidence is returned even without a dash, because the raised layout alone triggers the
        // review warning.
        return new Evidence(crop,hasMinus,match.Groups["mantissa"].Value,match.Groups["power"].Value);
    }
    private sealed record Evidence(Rect Crop,bool Minus,string Mantissa,string Power);
}
