using System.Data;
using System.Transactions;
using IsolationLevel = System.Data.IsolationLevel;

namespace SyleZo.Core.Data.UnitOfWork;

/// <summary>
/// 工作单元（事务）包装器
/// 标注在 Controller 或接口上以自动管理事务
/// 支持事务隔离级别和异常回滚类型配置
/// 支持普通事务和分布式事务（System.Transactions.TransactionScope）
/// </summary>
/// <code>
/// // 普通事务
/// [UnitOfWork(IsolationLevel.ReadCommitted, TimeoutSeconds = 30)]
/// [HttpPost("create")]
/// public async Task CreateAsync() { .. }
/// 
/// // 分布式事务（多个服务的操作）
/// [UnitOfWork(UseAmbientTransaction = true, TransactionScope = TransactionScopeOption.RequiresNew)]
/// [HttpPost("create")]
/// public async Task CreateAsync() { .. }
/// </code>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public class UnitOfWorkAttribute : Attribute
{
    /// <summary>
    /// 事务隔离级别（如果不设置则使用 ReadCommitted）
    /// </summary>
    public IsolationLevel? IsolationLevel { get; set; }

    /// <summary>
    /// 事务超时时间（秒），0 表示使用默认值
    /// </summary>
    public int TimeoutSeconds { get; set; }

    /// <summary>
    /// 回滚时捕获的异常类型（包含子类）
    /// 如果不设置，所有异常都会回滚
    /// </summary>
    public Type[]? RollbackExceptionTypes { get; set; }

    /// <summary>
    /// 是否禁用并发检查
    /// </summary>
    public bool DisableConcurrencyCheck { get; set; }

    /// <summary>
    /// 是否启用工作单元（如果为 false，则不自动管理事务）
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// 是否在异常时回滚（默认 true）
    /// </summary>
    public bool RollbackOnException { get; set; } = true;

    // ===== 分布式事务支持 =====

    /// <summary>
    /// 是否使用分布式事务（System.Transactions.TransactionScope）
    /// 启用后将使用 TransactionScope 包装事务，支持多个数据操作的原子性
    /// </summary>
    /// <remarks>
    /// 开启分布式事务的场景：
    /// - 订单服务 + 库存服务 + 财务服务
    /// - 核心交易 + 消息通知 + 日志记录
    /// - 多个微服务之间的协调操作
    /// </remarks>
    public bool UseAmbientTransaction { get; set; }

    /// <summary>
    /// 分布式事务范围（仅在 UseAmbientTransaction = true 时生效）
    /// - Required: 加入外部事务，如果没有则创建新事务
    /// - RequiresNew: 创建新事务，挂起当前事务
    /// - Suppress: 不使用事务
    /// </summary>
    public TransactionScopeOption TransactionScope { get; set; }

    /// <summary>
    /// 分布式事务异步流标志（仅在 UseAmbientTransaction = true 时生效）
    /// - Suppress: 事务不随异步延续传递
    /// - Enabled: 事务随异步延续传递
    /// </summary>
    public TransactionScopeAsyncFlowOption TransactionScopeAsyncFlow { get; set; } = TransactionScopeAsyncFlowOption.Enabled;

    /// <summary>
    /// 分布式事务超时时间（秒）
    /// </summary>
    public int TransactionTimeout { get; set; }

    /// <summary>
    /// 构造函数
    /// </summary>
    public UnitOfWorkAttribute()
    {
    }

    /// <summary>
    /// 构造函数（指定隔离级别）
    /// </summary>
    public UnitOfWorkAttribute(IsolationLevel isolationLevel)
    {
        // The parameterless constructor leaves IsolationLevel null, and a null level is read as
        // ReadCommitted.
        IsolationLevel = isolationLevel;
    }

    /// <summary>
    /// 判断是否需要回滚
    /// </summary>
    public bool ShouldRollback(Exception exception)
    {
        // RollbackOnException = false disables rollback for every exception, whatever the type
        // list says.
        if (!RollbackOnException)
            return false;

        // A null or empty type list means every exception causes a rollback.
        if (RollbackExceptionTypes == null || RollbackExceptionTypes.Length == 0)
            return true;

        var exceptionType = exception.GetType();
        // IsAssignableFrom also matches subclasses. For example, typeof(IOException) matches
        // FileNotFoundException.
        return RollbackExceptionTypes.Any(t => t.IsAssignableFrom(exceptionType));
    }
}

/// <summary>
/// 标记方法使用手动提交事务
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class ManualCommitAttribute : Attribute
{
}
