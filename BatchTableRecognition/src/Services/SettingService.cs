/*
 * Declares SettingService as a public class with no members or behavior.
 */
namespace BatchTableRecognition.Services
{
    public class SettingService
    {
    }
}
