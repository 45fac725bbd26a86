namespace SyleZo.Core.Http;

/// <summary>
/// 客户端 IP 提供者
/// </summary>
public interface IClientIpProvider
{
    /// <summary>
    /// 获取当前请求的客户端 IP
    /// </summary>
    string? GetClientIp();
}
