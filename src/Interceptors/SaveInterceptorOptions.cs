using SyleZo.Core.Configuration;

namespace SyleZo.Core.Data.Interceptors;

/// <summary>
/// 保存拦截器配置选项
/// </summary>
/// <remarks>
/// 配置位置：appsettings.json → Data → SaveInterceptor
/// </remarks>
public class SaveInterceptorOptions : IConfigurableOptions<SaveInterceptorOptions>
{
    /// <summary>
    /// 配置节名称
    /// </summary>
    public const string SectionName = "SaveInterceptor";

    /// <summary>
    /// 配置验证器类型
    /// </summary>
    Type IConfigurableOptions<SaveInterceptorOptions>.ValidatorType => typeof(SaveInterceptorOptionsValidator);

    /// <summary>
    /// 是否启用拦截器 默认 true
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// 是否自动生成 ID 默认 true
    /// </summary>
    public bool AutoGenerateId { get; set; } = true;

    /// <summary>
    /// 是否记录操作人姓名 默认 true
    /// </summary>
    public bool RecordUserName { get; set; } = true;

    /// <summary>
    /// 是否记录操作 IP 地址 默认 false
    /// </summary>
    public bool RecordIpAddress { get; set; } = false;

    /// <summary>
    /// 是否启用软删除 默认 true
    /// </summary>
    public bool EnableSoftDelete { get; set; } = true;

    /// <summary>
    /// 是否启用租户隔离 默认 true
    /// </summary>
    public bool EnableTenantIsolation { get; set; } = true;

    /// <summary>
    /// 是否启用 UTC 时间戳 默认 true（使用 DateTime.UtcNow）
    /// </summary>
    public bool UseUtcTimestamp { get; set; } = true;

    /// <summary>
    /// 异常时是否抛出异常 默认 false
    /// </summary>
    public bool ThrowOnInterceptorError { get; set; }

    /// <summary>
    /// 不需要处理的实体类型名称列表
    /// </summary>
    public HashSet<string> ExcludedEntities { get; set; } = [];
}

/// <summary>
/// 保存拦截器配置验证器
/// </summary>
public class SaveInterceptorOptionsValidator : OptionsValidator<SaveInterceptorOptions>
{
    /// <summary>
    /// 验证配置
    /// </summary>
    protected override void ValidateCore(SaveInterceptorOptions options, List<string> errors)
    {
    }
}
