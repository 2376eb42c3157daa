/*
 * Reassembles OCR words into text lines. Group clusters non-blank words into lines by vertical
 * position, and Compose turns one line into a string read left to right, with spaces at visible
 * gaps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BatchTableRecognition.Models;

namespace BatchTableRecognition.Services;

internal static class OcrTextLines
{
    internal static List<List<OcrWord>> Group(IEnumerable<OcrWord> words)
    {
        var lines = new List<List<OcrWord>>();
        foreach (var word in words.Where(word => !string.IsNullOrWhiteSpace(word.Text))
            .OrderBy(word => word.BoundingBox.Y + word.BoundingBox.Height / 2.0)
            .ThenBy(word => word.BoundingBox.X))
        {
            var box = word.BoundingBox;
            // Each word is compared only with the first word of each line. It joins a line when
            // their vertical overlap is at least half the smaller height (at least 1) and their
            // centres differ by at most 45% of the larger height, and it picks the line with the
            // closest centre. Example: a first word at Y=10, H=20 and a new word at Y=14, H=20
            // overlap by 16 ≥ 10, with a centre distance of 4 ≤ 9, so they share a line.
            var line = lines.Where(candidate =>
            {
                var other = candidate[0].BoundingBox;
                var overlap = Math.Min(other.Bottom, box.Bottom) - Math.Max(other.Top, box.Top);
                var centerDistance = Math.Abs(other.Y + other.Height / 2.0 - box.Y - box.Height / 2.0);
                return overlap >= Math.Max(1, Math.Min(other.Height, box.Height) * .5) &&
                    centerDistance <= Math.Max(other.Height, box.Height) * .45;
            }).OrderBy(candidate => Math.Abs(candidate[0].BoundingBox.Y + candidate[0].BoundingBox.Height / 2.0 -
                    box.Y - box.Height / 2.0))
                .FirstOrDefault();
            if (line == null) lines.Add(new List<OcrWord> { word });
            else line.Add(word);
        }
        return lines;
    }

    internal static string Compose(IEnumerable<OcrWord> line)
    {
        var text = new StringBuilder();
        OcrWord? previous = null;
        foreach (var word in line.OrderBy(word => word.BoundingBox.X))
        {
            if (previous != null)
            {
                var gap = word.BoundingBox.Left - previous.BoundingBox.Right;
                var smallerHeight = Math.Min(previous.BoundingBox.Height, word.BoundingBox.Height);
                // A space goes in when the gap exceeds 15% of the smaller height (at least 1) and
                // neither side already has whitespace. With heights 20 and 30 the threshold is 3,
                // so a gap of 5 adds a space and a gap of 2 does not.
                if (gap > Math.Max(1, smallerHeight * .15) && !char.IsWhiteSpace(text[^1]) &&
                    !char.IsWhiteSpace(word.Text[0]))
                {
                    text.Append(' ');
                }
            }
            text.Append(word.Text);
            previous = word;
        }
        return text.ToString();
    }
}
