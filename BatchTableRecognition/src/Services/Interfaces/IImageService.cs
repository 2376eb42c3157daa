using System.Collections.Generic;
using System.Threading.Tasks;
using BatchTableRecognition.Models.TableGrid;
using OpenCvSharp;

namespace BatchTableRecognition.Services.Interfaces;

/// <summary>
/// 图像处理服务接口
/// </summary>
public interface IImageService
{
    /// <summary>
    /// 异步加载图像并进行纠偏处理
    /// </summary>
    Task<Mat> LoadAndCorrectAsync(string path);

    /// <summary>
    /// 异步获取表格复杂网格信息
    /// </summary>
    Task<ComplexTableGrid> GetComplexTableGridAsync(Mat src);

    /// <summary>
    /// 异步识别图片中的所有矩形区域
    /// </summary>
    Task<IReadOnlyList<ComplexTableGrid>> GetComplexTableGridsAsync(Mat src);
}
