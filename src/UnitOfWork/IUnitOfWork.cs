using System.Data;

namespace SyleZo.Core.Data.UnitOfWork;

/// <summary>
/// 工作单元服务接口（事务管理）
/// 支持多租户场景下的单个租户事务控制
/// </summary>
public partial interface IUnitOfWork : IDisposable
{
    /// <summary>
    /// 事务对象（当前租户）
    /// 约定：
    /// - 已开启事务 → 返回 IDbTransaction
    /// - 未开启事务 → 返回 null
    /// 业务代码层必须判空后再使用
    /// </summary>
    IDbTransaction? Transaction { get; }

    /// <summary>
    /// 是否已提交
    /// 与 IsRolledBack 一起用于防止重复提交、重复回滚
    /// </summary>
    bool IsCommitted { get; }

    /// <summary>
    /// 是否已回滚
    /// Once either flag is set, Transaction may also be null again.
    /// </summary>
    bool IsRolledBack { get; }

    /// <summary>
    /// 是否使用分布式事务（Ambient Transaction）
    /// </summary>
    bool IsAmbientTransaction { get; }

    /// <summary>
    /// 提交事务
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>影响的行数</returns>
    Task<int> CommitAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 回滚事务
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    Task RollbackAsync(CancellationToken cancellationToken = default);
}
