using SqlSugar;
using SyleZo.Core.Logging;
using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Data;

/// <summary>
/// SqlSugar 客户端工厂实现（基于 ConnectionScope 模式）
/// 直接使用 ITenant.GetConnectionScope() 获取请求级单例的 ISqlSugarClient
/// </summary>
public class SqlSugarClientFactory : ISqlSugarClientFactory
{
    private readonly ITenant _tenant;

    /// <summary>
    /// 创建 SqlSugar 客户端工厂实例
    /// </summary>
    /// <param name="tenant">SqlSugar Tenant</param>
    public SqlSugarClientFactory(ITenant tenant)
    {
        // A null tenant fails at construction, not at the first client request.
        _tenant = Ensure.NotNull(tenant);
    }

    /// <inheritdoc />
    public ITenant GetTenant()
    {
        return _tenant;
    }

    /// <inheritdoc />
    /// <remarks>
    /// 直接使用 ITenant.GetConnectionScope() 获取请求级单例的 ISqlSugarClient。
    /// 当 configId 为 null 时自动解析为默认连接 "Main"。
    /// </remarks>
    public ISqlSugarClient CreateClient(string? configId = null)
    {
        // A null configId falls back to "Main". HasConnection below passes null on as it is.
        return _tenant.GetConnectionScope(configId ?? SqlSugarConst.MainConfigId);
    }

    /// <inheritdoc />
    public bool HasConnection(string? configId)
    {
        return _tenant.IsAnyConnection(configId);
    }

    /// <inheritdoc />
    public async Task<bool> CheckConnectionAsync(string? configId = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var db = CreateClient(configId);
            // A full SELECT 1 round trip proves that the connection really works. Any exception,
            // including cancellation, is logged at debug level and reported as false.
            await db.Ado.GetDataTableAsync("SELECT 1", cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            Log.Debug<SqlSugarClientFactory>("数据库连接检查失败: {Error}", ex.Message);
            return false;
        }
    }
}
