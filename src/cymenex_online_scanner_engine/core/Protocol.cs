/*
 * Classifies engine reply lines: null or empty means clean, and a line that both starts and ends
 * with '!' counts as an error message.
 */
namespace OnlineScanner.Core
{
    // Komunikaty usługowe mają postać "!...!".
    internal static class Protocol
    {
        public static bool IsServiceMessage(string s)
        {
            return !string.IsNullOrEmpty(s) && s.Length >= 2 && s[0] == '!' && s[s.Length - 1] == '!';
        }

        public static bool IsClean(string s) { return string.IsNullOrEmpty(s); }
        public static bool IsError(string s) { return IsServiceMessage(s); }
    }
}
