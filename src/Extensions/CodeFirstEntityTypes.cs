using System;

namespace SyleZo.Core.Data.Extensions;

/// <summary>
/// Code First 实体类型集合
/// </summary>
public class CodeFirstEntityTypes
{
    /// <summary>
    /// 需要自动建表的实体类型
    /// </summary>
    public Type[] Types { get; }

    /// <summary>
    /// 初始化 Code First 实体类型集合
    /// </summary>
    /// <param name="types">实体类型</param>
    public CodeFirstEntityTypes(Type[] types)
    {
        // A null array becomes empty, so Types is never null.
        Types = types ?? Array.Empty<Type>();
    }
}
