/*
 * Returns the default cache folder, LocalApplicationData\BatchTableRecognition\CacheImages, and
 * creates it on any call where it is missing.
 */
using System;
using System.IO;

namespace BatchTableRecognition.Helpers;

internal class DefaultCache
{
    internal static string GetDefaultCachePath()
    {
        string cacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BatchTableRecognition", "CacheImages");
        if (!Directory.Exists(cacheRoot))
        {
            Directory.CreateDirectory(cacheRoot);
        }
        return cacheRoot;
    }
}
