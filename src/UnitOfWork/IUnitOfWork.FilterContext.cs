using SyleZo.Core.Data;
using SyleZo.Core.Exceptions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using SqlSugar;
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Attribute = System.Attribute;

namespace SyleZo.Core.Data.UnitOfWork;

/// <summary>
/// 企业级工作单元接口
/// 设计原则：
/// 1. 定义工作单元标准接口
/// 2. 支持通过上下文或特性配置事务
/// 3. 提供可空参数，让子类灵活实现
/// </summary>
public partial interface IUnitOfWork
{
    /// <summary>
    /// 开启事务（支持自定义配置）
    /// 
    /// ✅ 推荐使用【无参数版】：依赖上下文/特性自动配置
    /// ✅ 也支持【手动传参】：用于自定义场景
    /// </summary>
    /// <param name="context">Filter上下文（用于获取UnitOfWorkAttribute）</param>
    /// <param name="attribute">工作单元特性（优先级更高）</param>
    void BeginTransaction(FilterContext context = null, UnitOfWorkAttribute attribute = null);
    /// <summary>
    /// 异步开启事务（支持自定义配置）
    /// </summary>
    Task BeginTransactionAsync(FilterContext context = null, UnitOfWorkAttribute attribute = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// 同步提交事务（支持自定义配置）
    /// </summary>
    void CommitTransaction(FilterContext context, UnitOfWorkAttribute attribute = null);
    /// <summary>
    /// 同步回滚事务（支持自定义配置）
    /// </summary>
    void RollbackTransaction(FilterContext context, UnitOfWorkAttribute attribute = null);
    /// <summary>
    /// 清理资源
    /// </summary>
    void OnCompleted(FilterContext actionContext = null, FilterContext resultContext = null);
}
