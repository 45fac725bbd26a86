using SqlSugar;

namespace SyleZo.Core.Data;

/// <summary>
/// SqlSugar 客户端工厂接口
/// </summary>
public interface ISqlSugarClientFactory
{
    /// <summary>
    /// 获取租户服务
    /// </summary>
    ITenant GetTenant();

    /// <summary>
    /// 创建可释放的客户端
    /// </summary>
    ISqlSugarClient CreateClient(string? configId = null);

    /// <summary>
    /// 检查连接是否配置
    /// </summary>
    bool HasConnection(string configId);

    /// <summary>
    /// 异步检查数据库连接是否可用
    /// </summary>
    Task<bool> CheckConnectionAsync(string? configId = null, CancellationToken cancellationToken = default);
}
