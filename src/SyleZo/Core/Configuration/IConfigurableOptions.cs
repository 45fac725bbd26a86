namespace SyleZo.Core.Configuration;

/// <summary>
/// 可配置选项标记接口
/// </summary>
public interface IConfigurableOptions
{
}

/// <summary>
/// 可配置选项接口（指定验证器）
/// </summary>
/// <typeparam name="TOptions">选项类型</typeparam>
public interface IConfigurableOptions<TOptions> : IConfigurableOptions where TOptions : class
{
    /// <summary>
    /// 验证器类型（继承 <see cref="OptionsValidator{TOptions}"/>）
    /// </summary>
    Type? ValidatorType { get; }
}
