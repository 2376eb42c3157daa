using System.Threading;
using System.Threading.Tasks;
using BatchTableRecognition.Models.TableGrid;
using OpenCvSharp;

namespace BatchTableRecognition.Services.Interfaces;

/// <summary>
/// 无框/裸线表格的结构推断抽象。
/// 实现方须保证：成功结果通过裁剪内形状校验、坐标已是页面像素、
/// CellCoordinates 与 DetectedCellImages 数量一致、构造时 IsTableDetected 已为 true；
/// 不可靠时返回 null 交由几何线推断回退。
/// </summary>
public interface ITableStructureFallbackRecognizer
{
    /// <summary>
    /// When false, callers go straight to geometric line inference and skip RecognizeAsync.
    /// </summary>
    bool IsAvailable { get; }
    /// <summary>
    /// Null means an unreliable result, not an error; any non-null grid must already meet the
    /// contract in the summary above.
    /// </summary>
    Task<ComplexTableGrid?> RecognizeAsync(Mat image, CancellationToken cancellationToken = default);
}
