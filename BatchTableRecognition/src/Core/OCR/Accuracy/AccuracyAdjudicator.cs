/*
 * Decides what to do with one cell's original OCR text, given candidate readings from several
 * engines. It keeps candidates with non-blank text whose engine key maps to a provider, groups
 * them by provider, and returns a conflict when any candidates disagree under the comparison key.
 * Next it requires at least two expected providers, every one of them present among the supporting
 * ones. Only then does it tell apart a recommended change, agreement in format only, and full
 * agreement. CanVerifyOriginal is set only for scored agreement on letter-only text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BatchTableRecognition.Core.OCR.Accuracy;

public sealed record AccuracyDecision(
    string Code,
    string Text,
    bool NeedsReview,
    bool CanVerifyOriginal,
    IReadOnlyList<string> SupportingProviders);

public static class AccuracyAdjudicator
{
    public static AccuracyDecision Decide(
        string original,
        IReadOnlyList<AccuracyCandidate> evidence,
        IReadOnlyCollection<string> expectedProviders)
    {
        // Evidence with a blank candidate, or with an engine key that maps to no provider, is
        // dropped, and every later check uses only this pool.
        var exact = evidence.Where(e => !string.IsNullOrWhiteSpace(e.Candidate)
            && e.EngineKey != null && AccuracyProviders.Provider(e.EngineKey) != null).ToArray();
        var byProvider = exact.GroupBy(e => AccuracyProviders.Provider(e.EngineKey!)!).ToArray();
        var supporting = byProvider.Select(g => g.Key).Order(StringComparer.Ordinal).ToArray();
        // This is a conflict when one provider disagrees with itself or providers disagree with
        // each other under BlockKey, e.g. "12" from one provider and "13" from another; the
        // original is kept and review is required.
        if (byProvider.Any(g => g.Select(e => BlockKey(e.Candidate)).Distinct(StringComparer.Ordinal).Count() != 1)
            || exact.Select(e => BlockKey(e.Candidate)).Distinct(StringComparer.Ordinal).Count() > 1)
        {
            return new AccuracyDecision("cross-engine-conflict", original, true, false, supporting);
        }

        // After the conflict check all candidates share one key, so the first stands for all of
        // them; with no evidence the original is used and recommends is false.
        var candidate = exact.FirstOrDefault()?.Candidate ?? original;
        bool recommends = BlockKey(candidate) != BlockKey(original);
        bool coversExpectedProviders = expectedProviders.Distinct(StringComparer.Ordinal)
            .All(p => supporting.Contains(p, StringComparer.Ordinal));
        // Supporting may include providers outside the expected set, but it needs two distinct
        // providers and must contain every expected one.
        if (supporting.Length < 2 || expectedProviders.Distinct(StringComparer.Ordinal).Count() < 2
            || !coversExpectedProviders)
        {
            return new AccuracyDecision("insufficient-independent-evidence", candidate, recommends, false, supporting);
        }
        // Scored needs every candidate to carry a finite confidence from 0.98 to 1 inclusive.
        bool scored = exact.All(e => e.HasConfidence
            && e.Confidence is { } score && score is >= 0.98 and <= 1 && double.IsFinite(score));
        if (recommends)
            return new AccuracyDecision("cross-engine-recommendation", candidate, true, false, supporting);
        // The keys match but the exact forms differ, so the original is kept without review and
        // cannot be verified.
        if (exact.Any(e => AccuracyTextComparison.Exact(e.Candidate) != AccuracyTextComparison.Exact(original)))
            return new AccuracyDecision("cross-engine-format-agreement", original, false, false, supporting);
        // Only text of at least two characters after trimming, made of letters and whitespace only
        // and holding none of the listed numeral characters, can be verified.
        bool localizedLowRiskText = original.Trim().Length >= 2
            && original.All(c => char.IsLetter(c) || char.IsWhiteSpace(c))
            && !original.Any("零〇一二三四五六七八九十百千万亿壹贰叁肆伍陆柒捌玖拾佰仟".Contains);
        return new AccuracyDecision(scored ? "cross-engine-agreement" : "cross-engine-agreement-unscored",
            original, false, scored && localizedLowRiskText, supporting);
    }

    internal static string BlockKey(string text)
    {
        return AccuracyTextComparison.Key(text);
    }
}
