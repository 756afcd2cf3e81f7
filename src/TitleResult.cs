/*
 * Immutable success-or-failure result that carries a title or an error message, built only through
 * Success and Fail.
 */
namespace LethalTubeTV
{
    internal readonly struct TitleResult
    {
        internal readonly bool Ok;
        internal readonly string Title;
        internal readonly string Message;

        /// <summary>
        /// Null strings become empty, so neither field is ever null.
        /// </summary>
        private TitleResult(bool ok, string title, string message)
        {
            Ok = ok;
            Title = title ?? string.Empty;
            Message = message ?? string.Empty;
        }

        internal static TitleResult Success(string title) => new TitleResult(true, title, string.Empty);
        internal static TitleResult Fail(string message) => new TitleResult(false, string.Empty, message);
    }
}
