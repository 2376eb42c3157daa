/*
 * Builds paths inside the app's cache folder. The folder comes from the CacheImagePath setting or
 * the default location, and falls back to a temp subfolder if it can't be created. Debug-image
 * prefixes and rendered PDF page paths go into that folder with the btr_ prefix, which
 * EnumerateCacheFiles matches to find them again.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BatchTableRecognition.Helpers;

internal static class CachePathProvider
{
    /// <summary>
    /// Every name built below starts with this prefix, and EnumerateCacheFiles filters on it.
    /// </summary>
    internal const string CacheFilePrefix = "btr_";

    internal static string GetCacheDirectory()
    {
        var configured = Properties.Settings.Default.CacheImagePath;
        var dir = string.IsNullOrWhiteSpace(configured)
            ? DefaultCache.GetDefaultCachePath()
            : configured.Trim();
        // Any failure to create the configured folder, such as an invalid path or missing rights,
        // returns %TEMP%\BatchTableRecognition instead.
        try
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir); // 延迟创建：确认要使用时才建
            }
            return dir;
        }
        catch
        {
            var tempRoot = Path.Combine(Path.GetTempPath(), "BatchTableRecognition");
            if (!Directory.Exists(tempRoot))
            {
                Directory.CreateDirectory(tempRoot);
            }
            return tempRoot;
        }
    }

    internal static bool SaveProcessImages => Properties.Settings.Default.SaveProcessImages;

    internal static string? CreateDebugPrefix(string sourcePath)
    {
        // Null signals that process images are not to be saved.
        if (!SaveProcessImages) return null;
        // 文件名清洗：去掉非法字符，截断过长
        var name = Path.GetFileNameWithoutExtension(sourcePath);
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        // The name is cut to 40 characters, and the result has no extension, shaped like
        // <cache>\btr_<yyyyMMdd_HHmmss>_<name>.
        if (name.Length > 40) name = name[..40];
        return Path.Combine(GetCacheDirectory(),
            $"{CacheFilePrefix}{DateTime.Now:yyyyMMdd_HHmmss}_{name}");
    }

    /// <summary>
    /// PDF 单页渲染缓存路径。PDF 主名 + 页序组成，每次导入产生独立 PNG。
    /// </summary>
    internal static string CreatePdfPagePath(string sourcePdfPath, int pageNumber)
    {
        var baseName = Path.GetFileNameWithoutExtension(sourcePdfPath);
        foreach (var c in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(c, '_');
        if (baseName.Length > 40) baseName = baseName[..40];
        // An 8-hex-digit GUID fragment keeps repeated imports of the same PDF from sharing paths;
        // page 3 of report.pdf becomes btr_pdf_report_<tag>_p0003.png.
        var tag = Guid.NewGuid().ToString("N")[..8];
        return Path.Combine(GetCacheDirectory(),
            $"{CacheFilePrefix}pdf_{baseName}_{tag}_p{pageNumber:D4}.png");
    }

    /// <summary>
    /// 枚举缓存目录中带缓存前缀的文件。
    /// </summary>
    internal static List<string> EnumerateCacheFiles()
    {
        var dir = GetCacheDirectory();
        if (!Directory.Exists(dir)) return new List<string>();
        var result = new List<string>();
        foreach (var f in Directory.EnumerateFiles(dir, $"{CacheFilePrefix}*", SearchOption.TopDirectoryOnly))
            result.Add(f);
        return result;
    }
}
