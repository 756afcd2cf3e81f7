/*
 * Immutable outcome of one media preparation. Success carries the MP4 path and a non-null title
 * with an empty message. Fail carries only the message and leaves path and title empty.
 */
namespace LethalTubeTV
{
    internal readonly struct PipelineResult
    {
        internal readonly bool Ok;
        internal readonly string Message;
        internal readonly string OutputPath;
        internal readonly string Title;

        private PipelineResult(bool ok, string message, string outputPath, string title)
        {
            Ok = ok;
            Message = message;
            OutputPath = outputPath;
            Title = title;
        }

        internal static PipelineResult Success(string path, string title) { return new PipelineResult(true, string.Empty, path, title ?? string.Empty); }
        internal static PipelineResult Fail(string message) { return new PipelineResult(false, message, string.Empty, string.Empty); }
    }
}
