/*
 * Wraps one ISqlSugarClient in a unit of work that opens either a plain ADO transaction or an
 * ambient TransactionScope, then finishes it once. BeginTransaction or its async twin chooses the
 * path from the UnitOfWorkAttribute and stores that attribute. CommitTransaction, CommitAsync,
 * OnCompleted, both rollback methods and Dispose all check IsCommitted and IsRolledBack first, so
 * whichever finishes first wins and later calls do nothing. Dispose rolls back an unfinished
 * transaction it owns and disposes the scope. After that, the begin methods and CommitAsync throw.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using SqlSugar;
using System.Data;
using System.Transactions;
using SyleZo.Core.Logging;
using SyleZo.Core.Exceptions;
using IsolationLevel = System.Data.IsolationLevel;

namespace SyleZo.Core.Data.UnitOfWork;

/// <summary>
/// 工作单元服务实现（支持多租户和分布式事务）
/// </summary>
public class UnitOfWork : IUnitOfWork
{
    private readonly ISqlSugarClient _db;
    /// <summary>
    /// Set only by the constructor that takes an existing transaction. It stops Dispose from
    /// rolling back a transaction this instance did not open.
    /// </summary>
    private readonly bool _externalTransaction;
    /// <summary>
    /// Once this is true, commit, rollback and OnCompleted return without effect, while
    /// BeginTransaction, BeginTransactionAsync and CommitAsync throw ObjectDisposedException.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// 工作单元标识符（用于分布式追踪）
    /// </summary>
    public Guid TransactionId { get; } = Guid.NewGuid();

    /// <summary>
    /// 创建工作单元实例
    /// </summary>
    /// <param name="db">数据库连接</param>
    public UnitOfWork(ISqlSugarClient db)
    {
        _db = db;
        Log.Debug<UnitOfWork>("工作单元创建: TransactionId={TransactionId}",
            TransactionId);
    }

    /// <summary>
    /// 创建工作单元实例（使用外部事务）
    /// </summary>
    /// <param name="db">数据库连接</param>
    /// <param name="transaction">已存在的事务对象</param>
    public UnitOfWork(ISqlSugarClient db, IDbTransaction transaction)
    {
        _db = db;
        _externalTransaction = true;
        // The given transaction is exposed as it is; commit and rollback still go through _db.Ado,
        // not through this object.
        Transaction = transaction;
        Log.Debug<UnitOfWork>("工作单元创建（外部事务）: TransactionId={TransactionId}",
            TransactionId);
    }

    /// <summary>
    /// 事务对象（当前租户）
    /// </summary>
    public IDbTransaction? Transaction { get; private set; }

    /// <summary>
    /// 是否已提交
    /// </summary>
    public bool IsCommitted { get; private set; }

    /// <summary>
    /// 是否已回滚
    /// </summary>
    public bool IsRolledBack { get; private set; }

    /// <summary>
    /// 是否使用分布式事务（Ambient Transaction）
    /// </summary>
    public bool IsAmbientTransaction => _transactionScope != null;

    /// <summary>
    /// Kept from the begin call so that OnCompleted can pass it on to CommitTransaction.
    /// </summary>
    private UnitOfWorkAttribute? _attribute;

    /// <summary>
    /// 分布式事务作用域
    /// </summary>
    private TransactionScope? _transactionScope;

    /// <summary>
    /// 开始事务（支持隔离级别）
    /// </summary>
    /// <param name="context">过滤器上下文</param>
    /// <param name="attribute">工作单元特性</param>
    public void BeginTransaction(FilterContext context = null, UnitOfWorkAttribute? attribute = null)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(UnitOfWork));

        _attribute = attribute;

        // 获取隔离级别
        var isolationLevel = attribute?.IsolationLevel ?? IsolationLevel.ReadCommitted;

        // 如果需要分布式事务，使用 TransactionScope
        if (attribute?.UseAmbientTransaction == true)
        {
            // Timeout is TimeoutSeconds when above zero, otherwise one minute. For example,
            // TimeoutSeconds = 30 gives a 30-second scope.
            var options = new TransactionOptions
            {
                IsolationLevel = MapIsolationLevel(isolationLevel),
                Timeout = attribute.TimeoutSeconds > 0
                    ? TimeSpan.FromSeconds(attribute.TimeoutSeconds)
                    : TimeSpan.FromMinutes(1)
            };

            // The scope option and the async flow come straight from the attribute. With the
            // default TransactionScopeAsyncFlowOption.Enabled, the ambient transaction follows
            // awaits into continuations.
            _transactionScope = new TransactionScope(
                attribute.TransactionScope,
                options,
                attribute.TransactionScopeAsyncFlow);

            Log.Debug<UnitOfWork>("分布式事务开始: TransactionId={TransactionId}, IsolationLevel={IsolationLevel}, ScopeOption={ScopeOption}",
                TransactionId, isolationLevel, attribute.TransactionScope);
        }
        else
        {
            // 普通数据库事务
            _db.Ado.BeginTran(isolationLevel);
            // Read after BeginTran so that Transaction reflects what SqlSugar opened. The ambient
            // path leaves Transaction untouched: it stays null unless the external-transaction
            // constructor set it.
            this.Transaction = _db.Ado.Transaction;

            Log.Debug<UnitOfWork>("事务开始: TransactionId={TransactionId}, IsolationLevel={IsolationLevel}",
                TransactionId, isolationLevel);
        }
    }

    /// <summary>
    /// 映射隔离级别（System.Data.IsolationLevel -> System.Transactions.IsolationLevel）
    /// </summary>
    private static System.Transactions.IsolationLevel MapIsolationLevel(IsolationLevel isolationLevel)
    {
        // Unlisted values such as Unspecified fall back to ReadCommitted, the same level used when
        // the attribute gives none.
        return isolationLevel switch
        {
            IsolationLevel.ReadUncommitted => System.Transactions.IsolationLevel.ReadUncommitted,
            IsolationLevel.ReadCommitted => System.Transactions.IsolationLevel.ReadCommitted,
            IsolationLevel.RepeatableRead => System.Transactions.IsolationLevel.RepeatableRead,
            IsolationLevel.Serializable => System.Transactions.IsolationLevel.Serializable,
            IsolationLevel.Snapshot => System.Transactions.IsolationLevel.Snapshot,
            IsolationLevel.Chaos => System.Transactions.IsolationLevel.Chaos,
            _ => System.Transactions.IsolationLevel.ReadCommitted,
        };
    }

    /// <summary>
    /// 开始事务（异步版本）
    /// </summary>
    /// <param name="context">过滤器上下文</param>
    /// <param name="attribute">工作单元特性</param>
    /// <param name="cancellationToken">取消令牌</param>
    public Task BeginTransactionAsync(FilterContext context = null, UnitOfWorkAttribute? attribute = null, CancellationToken cancellationToken = default)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(UnitOfWork));

        _attribute = attribute;

        // 获取隔离级别
        var isolationLevel = attribute?.IsolationLevel ?? IsolationLevel.ReadCommitted;

        // 如果需要分布式事务，使用 TransactionScope
        if (attribute?.UseAmbientTransaction == true)
        {
            // Same options as BeginTransaction: TimeoutSeconds = 0 gives a one-minute timeout.
            var options = new TransactionOptions
            {
                IsolationLevel = MapIsolationLevel(isolationLevel),
                Timeout = attribute.TimeoutSeconds > 0
                    ? TimeSpan.FromSeconds(attribute.TimeoutSeconds)
                    : TimeSpan.FromMinutes(1)
            };

            _transactionScope = new TransactionScope(
                attribute.TransactionScope,
                options,
                attribute.TransactionScopeAsyncFlow);

            Log.Debug<UnitOfWork>("分布式事务开始（异步）: TransactionId={TransactionId}, IsolationLevel={IsolationLevel}, ScopeOption={ScopeOption}",
                TransactionId, isolationLevel, attribute.TransactionScope);
        }
        else
        {
            // BeginTran runs synchronously; this variant mirrors BeginTransaction and returns a
            // completed task at the end.
            _db.Ado.BeginTran(isolationLevel);
            this.Transaction = _db.Ado.Transaction;

            Log.Debug<UnitOfWork>("事务开始: TransactionId={TransactionId}, IsolationLevel={IsolationLevel}",
                TransactionId, isolationLevel);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// 提交事务（同步版本）
    /// </summary>
    /// <param name="context">过滤器上下文</param>
    /// <param name="attribute">工作单元特性</param>
    public void CommitTransaction(FilterContext context, UnitOfWorkAttribute? attribute = null)
    {
        // Unlike CommitAsync, a disposed instance returns silently here instead of throwing.
        if (_disposed || IsCommitted || IsRolledBack)
            return;

        // Complete only marks the scope as ready; the ambient transaction is committed when
        // Dispose disposes the scope.
        if (_transactionScope != null)
        {
            // 完成分布式事务
            _transactionScope.Complete();
            IsCommitted = true;
            Log.Debug<UnitOfWork>("分布式事务提交成功（过滤器）: TransactionId={TransactionId}",
                TransactionId);
        }
        else
        {
            // 提交普通事务
            _db.Ado.CommitTran();
            // The flag is set only after CommitTran returns. If CommitTran throws, the exception
            // propagates, and a later rollback or Dispose can still roll back.
            IsCommitted = true;
            Log.Debug<UnitOfWork>("事务提交成功（过滤器）: TransactionId={TransactionId}",
                TransactionId);
        }
    }

    /// <summary>
    /// 提交事务（异步）
    /// </summary>
    public async Task<int> CommitAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(UnitOfWork));

        // Returns 0 when already finished and 1 after a commit, so the value reports whether this
        // call committed rather than a row count.
        if (IsCommitted || IsRolledBack)
            return 0;

        try
        {
            if (_transactionScope != null)
            {
                // 完成分布式事务
                _transactionScope.Complete();
                IsCommitted = true;
                Log.Debug<UnitOfWork>("分布式事务提交成功: TransactionId={TransactionId}",
                    TransactionId);
            }
            else
            {
                // 提交普通事务
                _db.Ado.CommitTran();
                IsCommitted = true;
                Log.Debug<UnitOfWork>("事务提交成功: TransactionId={TransactionId}",
                    TransactionId);
            }
            return 1;
        }
        catch (Exception ex)
        {
            Log.Error<UnitOfWork>(ex, "事务提交失败: TransactionId={TransactionId}",
                TransactionId);
            // IsCommitted is still false when the commit throws, so RollbackAsync proceeds. The
            // original exception is rethrown after it, unless the rollback itself throws first.
            await RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// 回滚事务（异步）
    /// </summary>
    public Task RollbackAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed || IsCommitted || IsRolledBack)
            return Task.CompletedTask;

        // For an ambient scope there is nothing to call. Setting IsRolledBack means Complete is
        // never called, and disposing an uncompleted scope aborts the transaction.
        if (_transactionScope != null)
        {
            // 分布式事务：设置回滚状态
            IsRolledBack = true;
            Log.Debug<UnitOfWork>("分布式事务回滚: TransactionId={TransactionId}",
                TransactionId);
        }
        else
        {
            // 回滚普通事务
            _db.Ado.RollbackTran();
            // Set after RollbackTran, so a failed rollback leaves both flags clear.
            IsRolledBack = true;
            Log.Debug<UnitOfWork>("事务回滚: TransactionId={TransactionId}",
                TransactionId);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// 回滚事务（同步版本）
    /// </summary>
    /// <param name="context">过滤器上下文</param>
    /// <param name="attribute">工作单元特性</param>
    public void RollbackTransaction(FilterContext context, UnitOfWorkAttribute? attribute = null)
    {
        // Mirrors RollbackAsync synchronously; context and attribute are not consulted.
        if (_disposed || IsCommitted || IsRolledBack)
            return;

        if (_transactionScope != null)
        {
            // 分布式事务：设置回滚状态
            IsRolledBack = true;
            Log.Debug<UnitOfWork>("分布式事务回滚（过滤器）: TransactionId={TransactionId}",
                TransactionId);
        }
        else
        {
            // 回滚普通事务
            _db.Ado.RollbackTran();
            IsRolledBack = true;
            Log.Debug<UnitOfWork>("事务回滚（过滤器）: TransactionId={TransactionId}",
                TransactionId);
        }
    }

    /// <summary>
    /// 事务完成时调用
    /// </summary>
    public void OnCompleted(FilterContext actionContext = null, FilterContext resultContext = null)
    {
        // Commits with the attribute stored at begin. If a rollback already ran, CommitTransaction
        // sees IsRolledBack and does nothing.
        CommitTransaction(resultContext, _attribute);
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        // An unfinished transaction this instance opened is rolled back; an external one is left
        // for its owner to finish.
        if (!IsCommitted && !IsRolledBack && !_externalTransaction)
        {
            try
            {
                if (_transactionScope != null)
                {
                    // 分布式事务自动回滚
                    IsRolledBack = true;
                    Log.Debug<UnitOfWork>("分布式事务自动回滚（Dispose）: TransactionId={TransactionId}",
                        TransactionId);
                }
                else
                {
                    _db.Ado.RollbackTran();
                    IsRolledBack = true;
                    Log.Debug<UnitOfWork>("事务自动回滚（Dispose）: TransactionId={TransactionId}",
                        TransactionId);
                }
            }
            catch (Exception ex)
            {
                // A failed rollback is only logged, so Dispose still disposes the scope and marks
                // itself disposed.
                Log.Warning<UnitOfWork>(ex, "事务自动回滚失败: TransactionId={TransactionId}",
                    TransactionId);
            }
        }

        // 释放分布式事务作用域
        _transactionScope?.Dispose();
        // Disposing the scope commits it if Complete was called and aborts it otherwise. Nulling
        // it makes IsAmbientTransaction false from here on.
        _transactionScope = null;

        // Set last, after the rollback and the scope disposal, so a second Dispose call returns at
        // once.
        _disposed = true;
        Log.Debug<UnitOfWork>("工作单元释放: TransactionId={TransactionId}",
            TransactionId);
        GC.SuppressFinalize(this);
    }
}
