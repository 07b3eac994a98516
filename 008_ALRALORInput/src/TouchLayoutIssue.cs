/*
 * Pairs an issue kind with a message, and ToString returns only the message, so logging or string
 * interpolation prints the text without the kind.
 */
namespace ALRALOR.Input
{
    /// <summary>Обнаруженная ошибка раскладки с удобочитаемым сообщением.</summary>
    public readonly struct TouchLayoutIssue
    {
        public readonly TouchLayoutIssueKind Kind;
        public readonly string Message;

        public TouchLayoutIssue(TouchLayoutIssueKind kind, string message)
        {
            Kind = kind;
            Message = message;
        }

        public override string ToString()
        {
            return Message;
        }
    }
}
