/*
 * Holds the entity types that CodeFirst initialization works on. They are given at construction,
 * set once later through SetTypes, or found by scanning loaded assemblies for TableAttribute. The
 * hosted service's own scan also uses SafeGetTypes, so an assembly with broken types still yields
 * its loadable ones.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using SyleZo.Core.Data.Entities;
using SyleZo.Core.Logging;

namespace SyleZo.Core.Data.CodeFirst;

/// <summary>
/// CodeFirst 实体类型容器
/// <para>用于延迟初始化 CodeFirst，允许在实体程序集加载后再注册实体类型</para>
/// <para>通过 DI 注册此类型，消除对其他模块的直接依赖</para>
/// </summary>
public class CodeFirstEntityTypes
{
    /// <summary>
    /// 实体类型列表
    /// </summary>
    public Type[] Types { get; private set; }

    /// <summary>
    /// 构造函数（空数组，用于延迟设置）
    /// </summary>
    public CodeFirstEntityTypes()
    {
        Types = Array.Empty<Type>();
    }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="types">实体类型</param>
    public CodeFirstEntityTypes(params Type[] types)
    {
        Types = types ?? Array.Empty<Type>();
    }

    /// <summary>
    /// 设置实体类型列表（延迟初始化）
    /// </summary>
    /// <param name="types">实体类型</param>
    public void SetTypes(params Type[] types)
    {
        // Only the first non-empty assignment sticks. Once Types holds anything, later calls log a
        // warning and leave it unchanged. An empty list can still be replaced.
        if (Types.Length > 0)
        {
            Log.Warning<CodeFirstEntityTypes>(
                "尝试覆盖已设置的实体类型，当前数量: {Count}", Types.Length);
            return;
        }
        Types = types ?? Array.Empty<Type>();
    }

    /// <summary>
    /// 从当前 AppDomain 所有已加载程序集扫描标注了 <see cref="TableAttribute"/> 的实体类型
    /// </summary>
    /// <returns>包含所有实体类型的容器</returns>
    public static CodeFirstEntityTypes ScanFromAppDomain()
    {
        var types = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic)
            .SelectMany(SafeGetTypes)
            .Where(t => t.GetCustomAttribute<TableAttribute>() != null)
            .ToArray();
        return new CodeFirstEntityTypes(types);
    }

    internal static IEnumerable<Type> SafeGetTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Types that failed to load show up as null slots in the exception's Types array.
            // These are dropped and the loaded types are returned.
            return ex.Types.Where(t => t != null).Cast<Type>();
        }
        catch
        {
            // Any other failure yields no types, so one bad assembly cannot stop the scan.
            return Enumerable.Empty<Type>();
        }
    }
}
