// Part of a stand-in for the SqlSugar ORM written for SyleZo.Core.Data (SQLite only, through
// Microsoft.Data.Sqlite); it is not SqlSugar itself.
using System.Linq.Expressions;

namespace SqlSugar;

/// <summary>A small repository over one entity type; every call goes through Context.</summary>
public class SimpleClient<T> where T : class, new()
{
    public SimpleClient()
    {
    }

    public ISqlSugarClient Context { get; set; } = null!;

    public virtual Task<T?> GetByIdAsync(object id) => Context.Queryable<T>().InSingleAsync(id);

    public virtual Task<T?> GetFirstAsync(Expression<Func<T, bool>> whereExpression) =>
        Context.Queryable<T>().Where(whereExpression).FirstAsync();

    public virtual async Task<bool> IsAnyAsync(Expression<Func<T, bool>> whereExpression) =>
        await Context.Queryable<T>().Where(whereExpression).CountAsync() > 0;

    public virtual Task<int> CountAsync(Expression<Func<T, bool>> whereExpression) =>
        Context.Queryable<T>().Where(whereExpression).CountAsync();

    public virtual async Task<bool> InsertAsync(T insertObj) =>
        await Context.Insertable(insertObj).ExecuteCommandAsync() > 0;

    public virtual async Task<bool> UpdateAsync(T updateObj) =>
        await Context.Updateable(updateObj).ExecuteCommandAsync() > 0;

    public virtual async Task<bool> DeleteByIdAsync(object id) =>
        await Context.Deleteable<T>().In([id]).ExecuteCommandAsync() > 0;
}
