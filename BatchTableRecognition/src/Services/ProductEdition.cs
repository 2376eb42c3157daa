/*
 * Fixed edition settings: update channel and manifest sources, session-local names for the
 * single-instance mutex and activation event, and the display name and update data folder, both
 * chosen by the IsCommunity flag.
 */
using System.IO;

namespace BatchTableRecognition.Services;

/// <summary>
/// 正式版与社区版的发布边界。社区版使用独立的应用名和更新数据目录。
/// </summary>
public static class ProductEdition
{
    public const string Id = "standard";
    public const string UpdateChannel = "stable";
    public const string UpdateManifestEnvironmentVariable = "IXLARA_UPDATE_MANIFEST_URL";
    public const string UpdateManifestFileName = "update-manifest-url.txt";
    public const string DefaultUpdateManifestUrl = "https://updates.example/manifest/stable.json";
    /// <summary>
    /// The Local\ prefix limits these named kernel objects to the current user session.
    /// </summary>
    public const string SingleInstanceMutex = @"Local\IxlaRa.TableRecognition.SingleInstance";
    public const string ActivationEvent = @"Local\IxlaRa.TableRecognition.Activate";

    /// <summary>
    /// Fixed to false, so DisplayName and UpdateDataRoot take their standard branches here.
    /// </summary>
    public static bool IsCommunity => false;

    /// <summary>
    /// Only "en" gets an English name; any other language code gets the Chinese name.
    /// </summary>
    public static string DisplayName(string language) => language == "en"
        ? IsCommunity ? "IxlaRa Community" : "IxlaRa"
        : IsCommunity ? "obdetec·格析社区版" : "obdetec·格析";

    /// <summary>
    /// 返回本进程应用于更新文件操作的用户级数据根目录。
    /// </summary>
    public static string UpdateDataRoot => IsCommunity
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxlaRa", "Community")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxlaRa");
}
