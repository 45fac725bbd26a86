using System.Linq.Expressions;

namespace SyleZo.Core.Data.Specifications;

/// <summary>
/// 查询规格基类
/// 用于封装可组合的查询条件
/// </summary>
/// <typeparam name="T">实体类型</typeparam>
public abstract class Specification<T>
{
    /// <summary>
    /// 查询条件表达式
    /// </summary>
    public Expression<Func<T, bool>>? Criteria { get; protected set; }

    /// <summary>
    /// 包含关联实体表达式集合
    /// </summary>
    public List<Expression<Func<T, object>>> Includes { get; } = [];

    /// <summary>
    /// 排序表达式
    /// </summary>
    public Expression<Func<T, object>>? OrderBy { get; protected set; }

    /// <summary>
    /// 是否降序
    /// </summary>
    public bool OrderByDescending { get; protected set; }

    /// <summary>
    /// 跳过记录数（用于分页）
    /// </summary>
    public int? Skip { get; protected set; }

    /// <summary>
    /// 获取记录数
    /// </summary>
    public int? Take { get; protected set; }

    /// <summary>
    /// 添加查询条件
    /// </summary>
    /// <param name="criteria">查询条件表达式</param>
    protected void Query(Expression<Func<T, bool>> criteria)
    {
        // This replaces any earlier criteria rather than combining with it. Use And or Or to
        // combine conditions.
        Criteria = criteria;
    }

    /// <summary>
    /// 添加关联实体
    /// </summary>
    /// <param name="include">关联实体表达式</param>
    protected void Include(Expression<Func<T, object>> include)
    {
        Includes.Add(include);
    }

    /// <summary>
    /// 添加排序
    /// </summary>
    /// <param name="orderBy">排序表达式</param>
    /// <param name="descending">是否降序</param>
    protected void Order(Expression<Func<T, object>> orderBy, bool descending = false)
    {
        // Only one sort key is kept, so a later call overwrites the earlier one.
        OrderBy = orderBy;
        OrderByDescending = descending;
    }

    /// <summary>
    /// 添加分页
    /// </summary>
    /// <param name="pageIndex">页码（从1开始）</param>
    /// <param name="pageSize">每页行数</param>
    protected void Page(int pageIndex, int pageSize)
    {
        if (pageIndex < 1)
            throw new ArgumentOutOfRangeException(nameof(pageIndex), @"页码必须 >= 1");

        if (pageSize < 1)
            throw new ArgumentOutOfRangeException(nameof(pageSize), @"每页行数必须 >= 1");

        // Example: pageIndex 3 with pageSize 20 gives Skip 40 and Take 20.
        Skip = (pageIndex - 1) * pageSize;
        Take = pageSize;
    }

    /// <summary>
    /// 设置跳过记录数
    /// </summary>
    /// <param name="skip">跳过的记录数</param>
    protected void SetSkip(int skip)
    {
        // A negative skip is clamped to 0.
        Skip = skip >= 0 ? skip : 0;
    }

    /// <summary>
    /// 设置获取记录数
    /// </summary>
    /// <param name="take">获取的记录数</param>
    protected void SetTake(int take)
    {
        // Zero or a negative take clears the limit (null) instead of returning no rows.
        Take = take > 0 ? take : null;
    }

    /// <summary>
    /// 组合查询条件（AND）
    /// </summary>
    /// <param name="other">另一个查询条件</param>
    /// <returns>组合后的规格</returns>
    public Specification<T> And(Specification<T> other)
    {
        Expression<Func<T, bool>>? thisCriteria = Criteria;
        Expression<Func<T, bool>>? otherCriteria = other.Criteria;

        // When either side has no criteria, the other spec instance itself is returned, keeping
        // its includes, order and paging. Only the combined case below loses them.
        if (thisCriteria == null && otherCriteria == null)
            return this;

        if (thisCriteria == null)
            return other;

        if (otherCriteria == null)
            return this;

        // Both bodies are rebound to one shared parameter. Lambdas whose parameters differ cannot
        // be merged into a single lambda otherwise.
        var param = Expression.Parameter(typeof(T), "x");

        Expression left = new ParameterReplacer(thisCriteria.Parameters[0], param).Visit(thisCriteria.Body);
        Expression right = new ParameterReplacer(otherCriteria.Parameters[0], param).Visit(otherCriteria.Body);

        var combinedBody = Expression.AndAlso(left, right);

        var combined = new AdHocSpecification<T>();
        combined.Query(Expression.Lambda<Func<T, bool>>(combinedBody, param));
        return combined;
    }

    /// <summary>
    /// 组合查询条件（OR）
    /// </summary>
    /// <param name="other">另一个查询条件</param>
    /// <returns>组合后的规格</returns>
    public Specification<T> Or(Specification<T> other)
    {
        // This follows the same rules as And: null criteria pass the other spec through unchanged.
        Expression<Func<T, bool>>? thisCriteria = Criteria;
        Expression<Func<T, bool>>? otherCriteria = other.Criteria;

        if (thisCriteria == null && otherCriteria == null)
            return this;

        if (thisCriteria == null)
            return other;

        if (otherCriteria == null)
            return this;

        var param = Expression.Parameter(typeof(T), "x");

        Expression left = new ParameterReplacer(thisCriteria.Parameters[0], param).Visit(thisCriteria.Body);
        Expression right = new ParameterReplacer(otherCriteria.Parameters[0], param).Visit(otherCriteria.Body);

        var combinedBody = Expression.OrElse(left, right);

        var combined = new AdHocSpecification<T>();
        combined.Query(Expression.Lambda<Func<T, bool>>(combinedBody, param));
        return combined;
    }

    /// <summary>
    /// 创建一个自定义规格（用于组合）
    /// </summary>
    /// <param name="criteria">查询条件</param>
    /// <returns>自定义规格</returns>
    public static Specification<T> Create(Expression<Func<T, bool>> criteria)
    {
        var spec = new AdHocSpecification<T>();
        spec.Query(criteria);
        return spec;
    }

    /// <summary>
    /// 参数替换访问器
    /// </summary>
    private class ParameterReplacer : ExpressionVisitor
    {
        private readonly ParameterExpression _oldParam;
        private readonly ParameterExpression _newParam;

        public ParameterReplacer(ParameterExpression oldParam, ParameterExpression newParam)
        {
            _oldParam = oldParam;
            _newParam = newParam;
        }

        /// <summary>
        /// Only the criteria's own parameter is replaced; parameters of nested lambdas, such as
        /// the one of an Any predicate, stay as they are.
        /// </summary>
        protected override Expression VisitParameter(ParameterExpression node)
        {
            return node == _oldParam ? _newParam : node;
        }
    }

    /// <summary>
    /// 自定义规格（用于组合）
    /// </summary>
    private class AdHocSpecification<TInner> : Specification<TInner>
    {
    }
}
