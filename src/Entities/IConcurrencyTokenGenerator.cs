using System.Security.Cryptography;

namespace SyleZo.Core.Data.Entities;

/// <summary>
/// 原生并发令牌生成策略枚举
/// <para>定义 RowVersion 字段的生成方式</para>
/// </summary>
public enum ConcurrencyTokenGenerationStrategy
{
    /// <summary>
    /// 使用 Guid 生成令牌（默认策略，最轻量，无数据库依赖）
    /// <para>生成长度：36 字符</para>
    /// </summary>
    Guid = 0,

    /// <summary>
    /// 使用时间戳生成令牌（yyyyMMddHHmmssfff 格式）
    /// <para>生成长度：17 字符</para>
    /// </summary>
    Timestamp = 1,

    /// <summary>
    /// 使用版本号生成令牌（整数递增，需依赖业务层自行维护初始值）
    /// <para>生成长度：取决于数值大小</para>
    /// </summary>
    Version = 2,

    /// <summary>
    /// 使用 Base64 编码的随机字节生成令牌（高安全性，碰撞概率极低）
    /// <para>生成长度：约 24 字符（Base64 编码）</para>
    /// </summary>
    Base64Random = 3,

    /// <summary>
    /// 自定义生成器（需在实体类上实现 <see cref="IConcurrencyTokenGenerator"/> 接口）
    /// <para>生成长度：由自定义逻辑决定</para>
    /// </summary>
    Custom = 4
}

/// <summary>
/// 自定义并发令牌生成器接口
/// 允许自定义并发令牌的生成逻辑
/// </summary>
public interface IConcurrencyTokenGenerator
{
    /// <summary>
    /// 生成新的并发令牌
    /// </summary>
    /// <param name="currentToken">当前令牌值（可能用于递增版本号）</param>
    /// <returns>新的并发令牌值</returns>
    object Generate(object? currentToken);
}
