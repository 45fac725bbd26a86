using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace SyleZo.Core.Data.UnitOfWork;

/// <summary>
/// Unit of Work扩展方法
/// </summary>
public static class UnitOfWorkExtensions
{
    /// <summary>
    /// 添加Unit of Work到服务集合
    /// </summary>
    /// <typeparam name="TUnitOfWork">Unit of Work实现类型</typeparam>
    /// <param name="services">服务集合</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddUnitOfWork<TUnitOfWork>(this IServiceCollection services)
        where TUnitOfWork : class, IUnitOfWork
    {
        // 注册IUnitOfWork服务
        services.AddScoped<IUnitOfWork, TUnitOfWork>();

        // 注册UnitOfWorkFilter
        services.AddScoped<UnitOfWorkFilter>();

        // The filter is registered as scoped because UseUnitOfWork adds it through AddService,
        // which resolves it from the request container.
        return services;
    }

    /// <summary>
    /// 添加Unit of Work到服务集合（使用工厂方法）
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="implementationFactory">实现工厂</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddUnitOfWork(
        this IServiceCollection services,
        Func<IServiceProvider, IUnitOfWork> implementationFactory)
    {
        // 注册IUnitOfWork服务
        services.AddScoped(implementationFactory);

        // 注册UnitOfWorkFilter
        services.AddScoped<UnitOfWorkFilter>();

        return services;
    }

    /// <summary>
    /// 添加Unit of Work以使用默认实现
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddUnitOfWork(this IServiceCollection services)
    {
        // This overload uses the library's own UnitOfWork class as the implementation.
        return services.AddUnitOfWork<UnitOfWork>();
    }

    /// <summary>
    /// 在MVC中使用Unit of Work
    /// </summary>
    /// <param name="mvcBuilder">MVC构建器</param>
    /// <returns>MVC构建器</returns>
    public static IMvcBuilder UseUnitOfWork(this IMvcBuilder mvcBuilder)
    {
        // Registering the filter here applies it to every action. Actions without an enabled
        // attribute pass straight through the filter.
        mvcBuilder.AddMvcOptions(options => options.Filters.AddService<UnitOfWorkFilter>());
        return mvcBuilder;
    }

    /// <summary>
    /// 在MVC中使用Unit of Work（MVC核心构建器）
    /// </summary>
    /// <param name="mvcCoreBuilder">MVC核心构建器</param>
    /// <returns>MVC核心构建器</returns>
    public static IMvcCoreBuilder UseUnitOfWork(this IMvcCoreBuilder mvcCoreBuilder)
    {
        mvcCoreBuilder.AddMvcOptions(options => options.Filters.AddService<UnitOfWorkFilter>());
        return mvcCoreBuilder;
    }
}
