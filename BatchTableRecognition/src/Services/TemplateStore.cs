/*
 * Stores recognition templates as one indented JSON file per template in the user's roaming
 * application-data folder. A template can also have a PNG thumbnail, which takes the template Id
 * as its file name. Save and Delete handle both files by that Id, and LoadAll reads back every
 * JSON file in the folder. GetThumbnailPath resolves the stored thumbnail name against the same
 * folder.
 */
using BatchTableRecognition.Core.ImageProcessing;
using BatchTableRecognition.Models.Template;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BatchTableRecognition.Services;

public class TemplateStore : BatchTableRecognition.Services.Interfaces.ITemplateStore
{
    public string RootDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BatchTableRecognition", "Templates");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public IReadOnlyList<RecognitionTemplate> LoadAll()
    {
        var templates = new List<RecognitionTemplate>();
        if (!Directory.Exists(RootDirectory)) return templates;
        // A file that cannot be read or parsed is skipped silently, so one corrupt template does
        // not hide the others.
        foreach (var path in Directory.GetFiles(RootDirectory, "*.json")) try
        {
            var template = JsonSerializer.Deserialize<RecognitionTemplate>(File.ReadAllText(path));
            if (template != null) templates.Add(template);
        }
        catch (Exception) { }
        return templates.OrderByDescending(t => t.UpdatedAt).ToList();
    }

    public void Save(RecognitionTemplate template, Mat? thumbnail = null)
    {
        Directory.CreateDirectory(RootDirectory);
        // UpdatedAt is set before serializing, so LoadAll's newest-first order reflects this save.
        // A null or empty thumbnail keeps any earlier ThumbnailFile.
        template.UpdatedAt = DateTime.Now;
        if (thumbnail is not null && !thumbnail.Empty())
        {
            var file = $"{template.Id}.png";
            // The image is written before the JSON, so the ThumbnailFile name is included in the
            // saved template.
            UnicodeImageFile.Write(Path.Combine(RootDirectory, file), thumbnail);
            template.ThumbnailFile = file;
        }
        File.WriteAllText(Path.Combine(RootDirectory, $"{template.Id}.json"), JsonSerializer.Serialize(template, JsonOptions));
    }

    public void Delete(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        TryDelete(Path.Combine(RootDirectory, $"{id}.json"));
        TryDelete(Path.Combine(RootDirectory, $"{id}.png"));
    }

    public string? GetThumbnailPath(RecognitionTemplate template)
    {
        if (template?.ThumbnailFile is null) return null;
        var path = Path.Combine(RootDirectory, template.ThumbnailFile);
        return File.Exists(path) ? path : null;
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Only IOException is swallowed; other failures, such as denied access, reach the
            // caller.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException) { }
    }
}
