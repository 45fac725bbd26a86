using System;
using System.Collections.Generic;
using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Data.Exceptions;

/// <summary>
/// 数据异常扩展方法
/// 提供从数据库错误码创建异常的便捷方法
/// </summary>
public static class DataExceptionExtensions
{
    /// <summary>
    /// 创建数据异常（从数据库错误码）
    /// </summary>
    /// <param name="errorCode">数据库错误码</param>
    /// <param name="args">格式化参数</param>
    /// <returns>数据异常</returns>
    public static DataException ToDataException(this DatabaseErrorCode errorCode, params object[] args)
    {
        // This only forwards, so errors built this way match those built with FromErrorCode.
        return DataException.FromErrorCode(errorCode, args);
    }

    /// <summary>
    /// 创建数据异常（从数据库错误码，带实体类型）
    /// </summary>
    /// <param name="errorCode">数据库错误码</param>
    /// <param name="entityType">实体类型</param>
    /// <param name="args">格式化参数</param>
    /// <returns>数据异常</returns>
    public static DataException ToDataException(this DatabaseErrorCode errorCode, Type entityType, params object[] args)
    {
        return DataException.FromErrorCode(errorCode, entityType, args);
    }

    /// <summary>
    /// 创建数据异常（从数据库错误码，带内部异常）
    /// </summary>
    /// <param name="errorCode">数据库错误码</param>
    /// <param name="innerException">内部异常</param>
    /// <param name="args">格式化参数</param>
    /// <returns>数据异常</returns>
    public static DataException ToDataException(this DatabaseErrorCode errorCode, Exception innerException, params object[] args)
    {
        // The code and inner exception are both kept, through the overload that also sets the base
        // code.
        var message = errorCode.GetMessage(args);
        return new DataException(errorCode, message, innerException);
    }

    /// <summary>
    /// 创建实体未找到异常（从数据库错误码）
    /// </summary>
    /// <param name="errorCode">数据库错误码（应为 EntityNotFound）</param>
    /// <param name="entityType">实体类型</param>
    /// <param name="entityId">实体ID</param>
    /// <returns>实体未找到异常</returns>
    public static EntityNotFoundException ToEntityNotFoundException(this DatabaseErrorCode errorCode, Type entityType, object entityId)
    {
        // The errorCode argument is not used; the exception's type alone sets its meaning.
        return new EntityNotFoundException(entityType, entityId);
    }

    /// <summary>
    /// 创建数据并发异常（从数据库错误码）
    /// </summary>
    /// <param name="errorCode">数据库错误码（应为 ConcurrencyConflict）</param>
    /// <param name="entityType">实体类型</param>
    /// <param name="entityId">实体ID</param>
    /// <param name="currentVersion">当前版本</param>
    /// <param name="expectedVersion">期望版本</param>
    /// <returns>数据并发异常</returns>
    public static DataConcurrencyException ToDataConcurrencyException(this DatabaseErrorCode errorCode, Type entityType, object entityId, int currentVersion, int expectedVersion)
    {
        // The errorCode argument is not used here either.
        return new DataConcurrencyException(entityType, entityId, currentVersion, expectedVersion);
    }

    /// <summary>
    /// 创建数据验证异常（从数据库错误码）
    /// </summary>
    /// <param name="errorCode">数据库错误码（应为 ValidationFailed）</param>
    /// <param name="entityType">实体类型</param>
    /// <param name="validationErrors">验证错误列表</param>
    /// <returns>数据验证异常</returns>
    public static DataValidationException ToDataValidationException(this DatabaseErrorCode errorCode, Type entityType, IEnumerable<string> validationErrors)
    {
        // The errorCode argument is not used; the list is copied when the exception is
        // constructed.
        return new DataValidationException(entityType, validationErrors);
    }

    /// <summary>
    /// 创建主键冲突异常（从数据库错误码）
    /// </summary>
    /// <param name="errorCode">数据库错误码（应为 DuplicateKey）</param>
    /// <param name="entityType">实体类型</param>
    /// <param name="propertyName">属性名称</param>
    /// <param name="propertyValue">属性值</param>
    /// <returns>主键冲突异常</returns>
    public static DuplicateKeyException ToDuplicateKeyException(this DatabaseErrorCode errorCode, Type entityType, string propertyName, object propertyValue)
    {
        // The errorCode argument is not used.
        return new DuplicateKeyException(entityType, propertyName, propertyValue);
    }

    /// <summary>
    /// 抛出数据异常（直接抛出）
    /// </summary>
    /// <param name="errorCode">数据库错误码</param>
    /// <param name="args">格式化参数</param>
    public static void Throw(this DatabaseErrorCode errorCode, params object[] args)
    {
        // Every call throws; control never returns.
        throw errorCode.ToDataException(args);
    }

    /// <summary>
    /// 抛出数据异常（带实体类型，直接抛出）
    /// </summary>
    /// <param name="errorCode">数据库错误码</param>
    /// <param name="entityType">实体类型</param>
    /// <param name="args">格式化参数</param>
    public static void Throw(this DatabaseErrorCode errorCode, Type entityType, params object[] args)
    {
        // Every call throws, with the entity type attached.
        throw errorCode.ToDataException(entityType, args);
    }
}
