/*
 * Immutable pass/fail result created through Success or Fail; Message keeps whatever Fail
 * receives, null included, while Success sets it empty.
 */
namespace LethalTubeTV
{
    internal readonly struct ToolCheckResult
    {
        internal readonly bool Ok;
        internal readonly string Message;

        private ToolCheckResult(bool ok, string message)
        {
            Ok = ok;
            Message = message;
        }

        internal static ToolCheckResult Success() => new ToolCheckResult(true, string.Empty);
        internal static ToolCheckResult Fail(string message) => new ToolCheckResult(false, message);
    }
}
