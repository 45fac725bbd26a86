/*
 * Registers an options type with the options system, binds it from a configuration section, and
 * adds its validator when the type names one.
 */
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Configuration.Extensions;

/// <summary>
/// 可配置选项注册扩展方法
/// </summary>
public static class ConfigurableOptionsExtensions
{
    /// <summary>
    /// 注册选项：绑定选项类的 SectionName / ConfigSection 配置节（容器中有配置时），并注册其验证器
    /// </summary>
    public static IServiceCollection AddConfigurableOptions<TOptions>(this IServiceCollection services)
        where TOptions : class, IConfigurableOptions<TOptions>, new()
    {
        // The section key is the public static SectionName field, else ConfigSection, else the
        // type name. GetRawConstantValue reads only const fields, so such a field must be declared
        // const.
        var section = (typeof(TOptions).GetField("SectionName", BindingFlags.Public | BindingFlags.Static)
            ?? typeof(TOptions).GetField("ConfigSection", BindingFlags.Public | BindingFlags.Static))
            ?.GetRawConstantValue() as string ?? typeof(TOptions).Name;

        // Binding runs when the options are first built, not here. Without a registered
        // IConfiguration the options keep their defaults.
        services.AddOptions<TOptions>()
            .Configure<IServiceProvider>((options, provider) => provider.GetService<IConfiguration>()?.GetSection(section).Bind(options));

        // A throwaway instance is made only to read ValidatorType, which is why new() is required.
        // TryAddEnumerable stops repeat calls from adding the same validator twice.
        if (new TOptions().ValidatorType is { } validatorType)
        {
            services.TryAddEnumerable(ServiceDescriptor.Singleton(typeof(IValidateOptions<TOptions>), validatorType));
        }

        return services;
    }
}
