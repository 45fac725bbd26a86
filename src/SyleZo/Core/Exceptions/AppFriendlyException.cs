/*
 * Carries a message for callers plus an optional enum error code. Only the code-and-message
 * constructor sets ErrorCode, which stays settable afterwards.
 */
namespace SyleZo.Core.Exceptions;

/// <summary>
/// 友好异常基类（可直接返回给调用方的业务异常）
/// </summary>
public class AppFriendlyException : Exception
{
    /// <summary>
    /// 错误码
    /// </summary>
    public Enum? ErrorCode { get; set; }

    public AppFriendlyException()
    {
    }

    public AppFriendlyException(string message) : base(message)
    {
    }

    public AppFriendlyException(string message, Exception? innerException) : base(message, innerException)
    {
    }

    public AppFriendlyException(Enum errorCode, string message) : base(message)
    {
        ErrorCode = errorCode;
    }
}
