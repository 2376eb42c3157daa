/*
 * Maps remote API error codes to messages in the active UI language, optionally followed by a
 * request identifier. A code outside KnownCodes, such as 9999, gets the generic unknown-code
 * message.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BatchTableRecognition.Localization;

public static class ApiErrorPresenter
{
    private static readonly HashSet<int> KnownCodes = new(){1000,1001,1002,1003,1004,1005,1006,1007,1008,1010,1011,1012,2000,2001,3000,3001,3002,3003,3004,3005,3006,3007,3008,3009,3010,4000,4001,4002,4100,4101,4102,4200,4201,4202,4203,4204,4205,4206,4207,4208,5000};
    public static string Present(int code, string? requestId = null, string? endpoint = null) =>
        WithRequestId(LocalizationService.Current[KnownCodes.Contains(code)
            ? "Remote.Code." + code.ToString()
            : "Remote.Unknown"], requestId);

    public static string WithRequestId(string text, string? requestId)
    {
        // The id is appended only when it is non-blank, at most 128 characters, and made solely of
        // letters, digits and _ . : / -. For example, "abc-123" is shown, while "a b" is dropped
        // and the message comes back unchanged.
        if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 128 ||
            !Regex.IsMatch(requestId, "^[A-Za-z0-9_.:/-]+$"))
            return text;
        return text + "\n" + LocalizationService.Current.Format("Remote.RequestId", ("id", requestId));
    }
}
