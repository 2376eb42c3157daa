using System.Collections.Generic;
using BatchTableRecognition.Core.OCR;
using BatchTableRecognition.Models;

namespace BatchTableRecognition.Services.Interfaces;

/// <summary>
/// OCR 引擎工厂：持有全部引擎实例，按 key 索引，懒加载。
/// 传递进识别循环而非从 App.Services 拿 —— 避免应用层依赖耦合。
/// </summary>
public interface IOcrEngineFactory
{
    /// <summary>
    /// Engines load lazily, so GetEngine or Current may build an engine on first access and can
    /// surface configuration errors late.
    /// </summary>
    IReadOnlyList<InterfaceOption> Options { get; }

    /// <summary>按 key 取引擎实例（BaiduGeneral / BaiduAccurate）</summary>
    IOcrEngine GetEngine(string key);

    /// <summary>当前选中的引擎（依据 ocr.activeEngine，绑定 SelectedInterface.Key）</summary>
    IOcrEngine Current { get; }

    /// <summary>当前引擎配置中文缺失提示（未配置返回空串）</summary>
    string GetCurrentConfigError();
}
