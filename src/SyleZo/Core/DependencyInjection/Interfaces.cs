namespace SyleZo.Core.DependencyInjection.Interfaces;

/// <summary>
/// 单例服务标记
/// </summary>
public interface ISingleton
{
}

/// <summary>
/// 作用域服务标记
/// </summary>
public interface IScoped
{
}

/// <summary>
/// 私有依赖标记（不按接口自动注册）
/// </summary>
public interface IPrivateDependency
{
}

/// <summary>
/// 应用服务标记
/// </summary>
public interface IApplicationService
{
}
