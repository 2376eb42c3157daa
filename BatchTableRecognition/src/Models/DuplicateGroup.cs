/*
 * Display models for a group of suspected duplicate files. The first member is the representative
 * and the rest are counted for removal. Each member keeps a distance and the name of the file it
 * was matched to, and Note picks a localized label from these.
 */
using BatchTableRecognition.Localization;

namespace BatchTableRecognition.Models;

/// <summary>
/// 一组疑似重复文件(显示用)。
/// Members[0] 视为代表;建议删除其余成员。
/// </summary>
public class DuplicateGroup
{
    public int Index { get; set; }
    public List<DuplicateMember> Members { get; } = [];
    /// <summary>
    /// An empty Members list gives -1 here.
    /// </summary>
    public int SuggestedRemoveCount => Members.Count - 1;
    /// <summary>
    /// Reads Members[0], so an empty group throws instead of returning a summary.
    /// </summary>
    public string Summary => LocalizationService.Current.Format("Ui.DuplicateGroup.Summary.Text01", ("p0", Members.Count), ("p1", Members[0].File.FileName));
}

/// <summary>
/// 组内成员。PeerFileName 为 null 表示这是组的"代表"。
/// </summary>
public class DuplicateMember
{
    public DuplicateMember(FileOcrItem file, int distance, string? peerFileName)
    {
        File = file;
        Distance = distance;
        PeerFileName = peerFileName;
    }

    public FileOcrItem File { get; }
    public int Distance { get; }
    /// <summary>相对于代表的关联文件名,代表时为 null。</summary>
    public string? PeerFileName { get; }
    /// <summary>UI 显示文本:代表/0=完全相同/≤4=视为重复/其余。</summary>
    public string Note => BuildNote();

    private string BuildNote()
    {
        // A null peer marks the representative and is checked before distance. Otherwise 0 means
        // identical, values up to 4 count as duplicates, and larger values get the last label;
        // e.g. distance 6 uses Text04.
        if (PeerFileName is null) return LocalizationService.Current["Ui.DuplicateMember.BuildNote.Text01"];
        if (Distance == 0) return LocalizationService.Current.Format("Ui.DuplicateMember.BuildNote.Text02", ("p0", PeerFileName));
        if (Distance <= 4) return LocalizationService.Current.Format("Ui.DuplicateMember.BuildNote.Text03", ("p0", PeerFileName), ("p1", Distance));
        return LocalizationService.Current.Format("Ui.DuplicateMember.BuildNote.Text04", ("p0", PeerFileName), ("p1", Distance));
    }
}
