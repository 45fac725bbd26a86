/*
 * Wraps a controller action in a transaction when a UnitOfWorkAttribute is found and enabled for
 * the action or its controller. The filter resolves IUnitOfWork from the request's services and
 * begins the transaction, then runs the rest of the pipeline. Afterwards it commits if there was
 * no exception or the exception was handled. It rolls back when the attribute's ShouldRollback
 * accepts the exception. OnCompleted runs in a finally block after that decision.
 */
using System.Reflection;
using SyleZo.Core.Logging;

using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace SyleZo.Core.Data.UnitOfWork;

/// <summary>
/// Unit of Work过滤器
/// - 自动管理事务生命周期
/// - 支持通过特性配置行为
/// - 正确处理异常和回滚
/// </summary>
public class UnitOfWorkFilter : IAsyncActionFilter, IOrderedFilter
{
    /// <summary>
    /// 过滤器执行顺序
    /// 使用较低的值确保在其他业务逻辑之前执行
    /// </summary>
    public int Order => -100;

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // 获取Unit of Work特性
        UnitOfWorkAttribute? unitOfWorkAttr = GetUnitOfWorkAttribute(context);

        // 检查是否需要启用Unit of Work
        if (unitOfWorkAttr == null || !unitOfWorkAttr.Enabled)
        {
            // 不需要事务，直接执行
            await next();
            // Without an enabled attribute, no IUnitOfWork is resolved and no transaction is
            // opened.
            return;
        }

        // 获取IUnitOfWork服务
        IUnitOfWork? unitOfWork = context.HttpContext.RequestServices.GetService<IUnitOfWork>();

        if (unitOfWork == null)
        {
            // A missing registration only logs a warning and runs the action without a
            // transaction, rather than failing the request.
            Log.Warning<UnitOfWorkFilter>("IUnitOfWork 未注册，跳过工作单元");
            await next();
            return;
        }

        // 开始事务
        try
        {
            Log.Debug<UnitOfWorkFilter>("开始事务: Controller={Controller}, Action={Action}",
                context.RouteData.Values["controller"],
                context.RouteData.Values["action"]);

            // If BeginTransaction throws, the error is logged and rethrown before the action runs,
            // and OnCompleted is not reached.
            unitOfWork.BeginTransaction(context, unitOfWorkAttr);
        }
        catch (Exception ex)
        {
            Log.Error<UnitOfWorkFilter>(ex, "开始事务失败");
            throw;
        }

        // 执行Action并获取结果
        ActionExecutedContext result = await next();

        // 处理事务提交或回滚
        try
        {
            // For an unhandled exception that ShouldRollback rejects, neither commit nor rollback
            // is called here; only OnCompleted runs.
            if (result.Exception == null || result.ExceptionHandled)
            {
                // 没有异常或异常已被处理，提交事务
                Log.Debug<UnitOfWorkFilter>("提交事务: Controller={Controller}, Action={Action}",
                    context.RouteData.Values["controller"],
                    context.RouteData.Values["action"]);
                unitOfWork.CommitTransaction(result, unitOfWorkAttr);
            }
            else if (unitOfWorkAttr.ShouldRollback(result.Exception))
            {
                // 有异常且需要回滚，回滚事务
                Log.Warning<UnitOfWorkFilter>(result.Exception, "回滚事务: Controller={Controller}, Action={Action}",
                    context.RouteData.Values["controller"],
                    context.RouteData.Values["action"]);
                unitOfWork.RollbackTransaction(result, unitOfWorkAttr);
            }
        }
        finally
        {
            // 清理资源
            unitOfWork.OnCompleted(context, result);
        }
    }

    /// <summary>
    /// 获取Unit of Work特性
    /// </summary>
    private static UnitOfWorkAttribute? GetUnitOfWorkAttribute(ActionExecutingContext context)
    {
        // The action method's own attribute comes first; endpoint metadata, where the controller's
        // stands before the action's, is the fallback.
        UnitOfWorkAttribute? actionAttr = (context.ActionDescriptor as ControllerActionDescriptor)?.MethodInfo
            .GetCustomAttribute<UnitOfWorkAttribute>();

        // Returning early lets an action attribute override the controller's; for example, Enabled
        // false on the action turns off a controller-wide unit of work.
        if (actionAttr != null) return actionAttr;

        return context.ActionDescriptor.EndpointMetadata
            .OfType<UnitOfWorkAttribute>()
            .FirstOrDefault();
    }
}
