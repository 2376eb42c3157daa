/*
 * Records one file that failed in a batch run, with its path and reason.
 */
namespace BatchTableRecognition.Models;

public class BatchOcrFailure
{
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}
