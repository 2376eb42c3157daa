// Stands in for the download host of the program's offline OCR component: a manifest (version, url,
// sha256, sizeBytes) and the zip package it names. The package is built at start-up from the models
// RapidOcrNet's package ships (models/v5 beside this program), under the file names the program's
// local backend loads: the latin det/rec/dict as the PP-OCRv6 small files, the classifier as itself.
using System.IO.Compression;
using System.Security.Cryptography;

namespace LocalServices;

public static class LocalOcrComponentHost
{
    private static readonly (string Source, string Entry)[] Files =
    [
        ("ch_PP-OCRv5_mobile_det.onnx", "models/v6/PP-OCRv6_det_small.onnx"),
        ("latin_PP-OCRv5_rec_mobile_infer.onnx", "models/v6/PP-OCRv6_rec_small.onnx"),
        ("ppocrv5_latin_dict.txt", "models/v6/ppocrv6_small_dict.txt"),
        ("ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx", "models/v5/ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx"),
    ];

    public static void MapLocalOcrComponent(this WebApplication app)
    {
        var package = BuildPackage();
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(package));
        app.MapGet("/local-ocr/manifest.json", (HttpRequest request) => Results.Json(new
        {
            version = "1.0.0",
            url = $"{request.Scheme}://{request.Host}{request.PathBase}/local-ocr/local-ocr-v6-small.zip",
            sha256,
            sizeBytes = package.LongLength
        }));
        app.MapGet("/local-ocr/local-ocr-v6-small.zip", () => Results.File(package, "application/zip"));
    }

    private static byte[] BuildPackage()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "models", "v5");
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (source, entry) in Files)
                zip.CreateEntryFromFile(Path.Combine(folder, source), entry, CompressionLevel.Fastest);
        return buffer.ToArray();
    }
}
