/*
 * Builds the list of OCR engines the application may use and resolves a requested key to an
 * engine, falling back to a fixed default when the request cannot be served. In the community
 * edition, only engines that CommunityEditionPolicy allows are kept. Options lists the engines for
 * selection with "free_pool" first, and Current resolves the engine named by the InterfaceType
 * setting on every access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BatchTableRecognition.Core.OCR;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models;
using BatchTableRecognition.Services.Interfaces;

namespace BatchTableRecognition.Services;

public class OcrEngineFactory : IOcrEngineFactory
{
    public const string DefaultEngineKey = "free_pool";
    private readonly List<IOcrEngine> _engines;
    private readonly List<InterfaceOption> _options;
    private readonly IOcrEngine _fallbackEngine;

    public OcrEngineFactory(IEnumerable<IOcrEngine> engines)
    {
        _engines = engines?.Where(engine => !ProductEdition.IsCommunity ||
            CommunityEditionPolicy.IsEngineIncluded(engine.Key)).ToList() ?? new List<IOcrEngine>();
        _options = _engines
            .OrderBy(engine => engine.Key == DefaultEngineKey ? 0 : 1)
            .Select(engine => new InterfaceOption
            {
                Key = engine.Key,
                DisplayName = engine.DisplayName,
                Description = engine.Description,
                IsEnabled = engine.IsAvailable
            })
            .ToList();
        // The first two fallback choices, "free_pool" and then "baidu_general", are picked by key
        // alone. Only the third choice must be available, and construction throws when none of the
        // three yields an engine.
        _fallbackEngine = FindEngine(DefaultEngineKey) ?? FindEngine("baidu_general") ??
            _engines.FirstOrDefault(e => e.IsAvailable) ??
            throw new InvalidOperationException(LocalizationService.Current["Ui.OcrEngineFactory.Text.Text01"]);
    }

    public IReadOnlyList<InterfaceOption> Options => _options;
    public IOcrEngine Current => GetEngine(Properties.Settings.Default.InterfaceType);

    public string? GetCurrentConfigError()
    {
        var engine = Current;
        if (engine.IsConfigured) return null;
        // Null means the current engine is configured. Otherwise the engine's own message is
        // preferred over the generic localized text that names the engine.
        return !string.IsNullOrWhiteSpace(engine.MissingConfigMessage)
            ? engine.MissingConfigMessage
            : BatchTableRecognition.Localization.LocalizationService.Current.Format("Ui.OcrEngineFactory.GetCurrentConfigError.Text01", ("p0", engine.DisplayName));
    }

    public IOcrEngine GetEngine(string? key)
    {
        if (!string.IsNullOrWhiteSpace(key))
        {
            // The key is matched against engine keys first and then against display names, both
            // ignoring case. An unknown or unavailable engine yields the fallback without any
            // error.
            var exact = FindEngine(key) ??
                        _engines.FirstOrDefault(e => string.Equals(e.DisplayName, key, StringComparison.OrdinalIgnoreCase));
            if (exact != null && exact.IsAvailable) return exact;
        }
        return _fallbackEngine;
    }

    private IOcrEngine? FindEngine(string key) =>
        _engines.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
}
