using System.Linq.Expressions;
using SqlSugar;

namespace SyleZo.Core.Data.Interceptors;

/// <summary>
/// 保存拦截器接口，用于拦截 SqlSugar 仓储的数据库操作
/// <para>可以在 PreSaveChanges / PostSaveChanges 阶段介入 SqlSugar 持久化流程。</para>
/// </summary>
public partial interface ISaveInterceptor
{
    /// <summary>
    /// 判定逻辑实体类型是否需要由本拦截器处理
    /// </summary>
    /// <param name="entityType">逻辑实体类型</param>
    /// <returns>true 表示关联本拦截器</returns>
    bool SupportsEntity(Type entityType) => true;

    /// <summary>
    /// 保存前拦截
    /// <para>在实体持久化到数据库之前调用。</para>
    /// </summary>
    /// <param name="context">保存上下文</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task PreSaveChangesAsync(SaveChangesContext context, CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// 保存后拦截
    /// <para>在实体持久化到数据库之后调用。</para>
    /// </summary>
    /// <param name="context">保存上下文</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task PostSaveChangesAsync(SaveChangesContext context, CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// 请求结束时是否需要拒绝审计（即使请求成功，也会将审计记录标记为失败）
    /// <para>
    /// 用于安全审计场景：例如检测到越权操作或异常访问模式时，
    /// 即使业务逻辑执行成功，也将审计记录标记为失败，以便监控和告警。
    /// </para>
    /// <para>默认返回 false（即请求成功，审计记录标记为成功）。</para>
    /// </summary>
    bool ShouldRejectOnCommit => false;
}
