/*
 * Declares one asynchronous lookup that resolves an engine key to an accuracy engine resolution
 * and can be cancelled through its token.
 */
using System.Threading;
using System.Threading.Tasks;
using BatchTableRecognition.Models;

namespace BatchTableRecognition.Core.OCR.Accuracy;

/// <summary>
/// 精度/版面引擎访问入口。批处理运行期创建一个（避免交错重建导致部分 UI 获胜）。
/// 配置快照（EngineKey + 配置指纹）由资源解析在垫片首次分配且未发网络请求前采集。
/// </summary>
public interface IAccuracyEngineAccess
{
    Task<AccuracyEngineResolution> ResolveAsync(string engineKey, CancellationToken token);
}
