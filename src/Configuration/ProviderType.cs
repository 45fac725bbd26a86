namespace SyleZo.Core.Data.Configuration;

/// <summary>
/// 数据库提供者类型枚举
/// <para>用于选择使用的数据库类型，框架支持 PostgreSQL、MySQL、SQL Server、SQLite 和 Oracle</para>
/// </summary>
/// <example>
/// <code>
/// var options = new DatabaseOptions
/// {
///     DbType = ProviderType.PostgreSQL
/// };
/// </code>
/// </example>
public enum ProviderType
{
    /// <summary>
    /// PostgreSQL 数据库
    /// </summary>
    PostgreSQL = 0,

    /// <summary>
    /// MySQL 数据库
    /// </summary>
    MySQL = 1,

    /// <summary>
    /// SQL Server 数据库
    /// </summary>
    SqlServer = 2,

    /// <summary>
    /// SQLite 数据库
    /// </summary>
    SQLite = 3,

    /// <summary>
    /// Oracle 数据库
    /// </summary>
    Oracle = 4
}
