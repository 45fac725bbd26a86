/*
 * Database error codes and their fixed messages, with optional detail arguments appended to the
 * message.
 */
namespace SyleZo.Core.Exceptions;

/// <summary>
/// 数据库错误码
/// </summary>
public enum DatabaseErrorCode
{
    /// <summary>数据库错误</summary>
    DatabaseError = 1,

    /// <summary>不支持的数据库类型</summary>
    UnsupportedDatabaseType = 2,

    /// <summary>不支持删除</summary>
    DeleteNotSupported = 3,

    /// <summary>不支持更新</summary>
    UpdateNotSupported = 4,

    /// <summary>CodeFirst 初始化失败</summary>
    CodeFirstFailed = 5
}

/// <summary>
/// 数据库错误码扩展方法
/// </summary>
public static class DatabaseErrorCodeExtensions
{
    /// <summary>
    /// 获取错误码对应的消息，参数依次附加在消息之后
    /// </summary>
    public static string GetMessage(this DatabaseErrorCode errorCode, params object[] args)
    {
        // A value outside the named cases, such as a cast integer, falls back to ToString, which
        // gives the number.
        var message = errorCode switch
        {
            DatabaseErrorCode.DatabaseError => "数据库错误",
            DatabaseErrorCode.UnsupportedDatabaseType => "不支持的数据库类型",
            DatabaseErrorCode.DeleteNotSupported => "不支持删除",
            DatabaseErrorCode.UpdateNotSupported => "不支持更新",
            DatabaseErrorCode.CodeFirstFailed => "CodeFirst 初始化失败",
            _ => errorCode.ToString()
        };
        // For example, CodeFirstFailed with args "Book" and 3 gives "CodeFirst 初始化失败: Book, 3";
        // with no args, only the message is returned.
        return args.Length == 0 ? message : $"{message}: {string.Join(", ", args)}";
    }
}
