/*
 * Compiles lambda expressions once and reuses the delegates for later lambdas that print the same
 * text with the same delegate type. Every entry point that compiles first runs
 * CapturedValueFinder. A lambda holding an object constant, such as a closure, is compiled afresh
 * and never stored. Any other lambda is looked up by an ExpressionCacheKey in one static
 * ConcurrentDictionary shared by all callers. Execute builds on GetOrCompile, Precompile fills the
 * cache ahead of use, and Clear empties it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SyleZo.Core.Data;

/// <summary>
/// 表达式树编译缓存 - 消除 Expression.Compile() 热点路径
/// 
/// 工作原理：
/// 1. 使用 ConcurrentDictionary 缓存已编译的表达式委托
/// 2. 缓存 Key 基于表达式类型和字符串表示
/// 3. 线程安全，支持多线程并发访问
/// 
/// 注意：
/// - 缓存的是编译后的委托，参数会在运行时传递
/// - 适用于频繁使用的相同表达式结构
/// </summary>
internal static class ExpressionCache
{
    /// <summary>
    /// 编译后的表达式缓存
    /// </summary>
    private static readonly ConcurrentDictionary<ExpressionCacheKey, Delegate> _compileCache = new();

    /// <summary>
    /// 表达式字符串缓存
    /// </summary>
    private static readonly ConcurrentDictionary<ExpressionCacheKey, string> _expressionStringCache = new();

    /// <summary>
    /// 获取或编译表达式（无参数版本）
    /// </summary>
    /// <typeparam name="TSource">源元素类型</typeparam>
    /// <typeparam name="TResult">结果类型</typeparam>
    /// <param name="expression">表达式</param>
    /// <returns>编译后的委托</returns>
    public static Func<TSource, TResult> GetOrCompile<TSource, TResult>(
        Expression<Func<TSource, TResult>> expression)
    {
        // For example, x => x.Age > limit, with limit a local, is compiled on every call and is
        // not stored. x => x.Age > 18 holds only an int constant and is cached.
        if (CapturesValues(expression)) return expression.Compile();

        var key = CreateCacheKey(expression);

        // When threads race on a new key, GetOrAdd may compile more than once, but only one
        // delegate is stored and returned to every caller. The cast holds because the key's
        // delegate type is Func<TSource, TResult>.
        return (Func<TSource, TResult>)_compileCache.GetOrAdd(key, _ => expression.Compile());
    }

    /// <summary>
    /// 获取或编译表达式（带索引版本）
    /// </summary>
    /// <typeparam name="TSource">源元素类型</typeparam>
    /// <typeparam name="TResult">结果类型</typeparam>
    /// <param name="expression">表达式</param>
    /// <returns>编译后的委托</returns>
    public static Func<TSource, int, TResult> GetOrCompileWithIndex<TSource, TResult>(
        Expression<Func<TSource, int, TResult>> expression)
    {
        if (CapturesValues(expression)) return expression.Compile();

        var key = CreateCacheKey(expression);

        return (Func<TSource, int, TResult>)_compileCache.GetOrAdd(key, _ => expression.Compile());
    }

    /// <summary>
    /// 执行带缓存的表达式（无参数版本）
    /// </summary>
    /// <typeparam name="TSource">源元素类型</typeparam>
    /// <typeparam name="TResult">结果类型</typeparam>
    /// <param name="expression">表达式</param>
    /// <param name="source">源元素</param>
    /// <returns>执行结果</returns>
    public static TResult Execute<TSource, TResult>(
        Expression<Func<TSource, TResult>> expression,
        TSource source)
    {
        var compiled = GetOrCompile(expression);
        return compiled(source);
    }

    /// <summary>
    /// 执行带缓存的表达式（带索引版本）
    /// </summary>
    /// <typeparam name="TSource">源元素类型</typeparam>
    /// <typeparam name="TResult">结果类型</typeparam>
    /// <param name="expression">表达式</param>
    /// <param name="source">源元素</param>
    /// <param name="index">索引</param>
    /// <returns>执行结果</returns>
    public static TResult Execute<TSource, TResult>(
        Expression<Func<TSource, int, TResult>> expression,
        TSource source,
        int index)
    {
        var compiled = GetOrCompileWithIndex(expression);
        return compiled(source, index);
    }

    /// <summary>
    /// 尝试获取缓存的表达式
    /// </summary>
    public static bool TryGetCompiled<TSource, TResult>(
        Expression<Func<TSource, TResult>> expression,
        out Func<TSource, TResult> func)
    {
        // This only looks up: it never compiles or adds, so it returns false until GetOrCompile or
        // Precompile has stored this lambda's key.
        var key = CreateCacheKey(expression);

        if (_compileCache.TryGetValue(key, out var cached))
        {
            func = cached as Func<TSource, TResult>;
            return func != null;
        }

        func = null;
        return false;
    }

    /// <summary>
    /// 预编译并缓存表达式
    /// </summary>
    public static void Precompile<TSource, TResult>(
        Expression<Func<TSource, TResult>> expression)
    {
        // Capturing lambdas are skipped silently, so they never enter the cache.
        if (CapturesValues(expression)) return;

        var key = CreateCacheKey(expression);

        // Compile runs before TryAdd, so an already cached key still costs a compile, and TryAdd
        // keeps the existing delegate and drops the new one.
        _compileCache.TryAdd(key, expression.Compile());
    }

    /// <summary>
    /// 批量预编译表达式
    /// </summary>
    public static void PrecompileRange<TSource, TResult>(
        IEnumerable<Expression<Func<TSource, TResult>>> expressions)
    {
        foreach (var expr in expressions)
        {
            // Expressions are handled in order, and a failing compile stops the loop with the
            // earlier ones already cached.
            Precompile(expr);
        }
    }

    /// <summary>
    /// 清除缓存
    /// </summary>
    public static void Clear()
    {
        _compileCache.Clear();
        _expressionStringCache.Clear();
    }

    /// <summary>
    /// 获取缓存统计
    /// </summary>
    public static ExpressionCacheStats GetStats()
    {
        return new ExpressionCacheStats
        {
            CompiledExpressionCount = _compileCache.Count,
            ExpressionStringCount = _expressionStringCache.Count
        };
    }

    /// <summary>
    /// 创建缓存Key
    /// </summary>
    private static ExpressionCacheKey CreateCacheKey(LambdaExpression expression)
    {
        // 使用表达式类型和字符串表示作为缓存 Key
        // toString() 对于相同结构的表达式返回相同结果
        return new ExpressionCacheKey(expression);
    }

    /// <summary>
    /// 表达式是否引用了捕获的变量或对象：其字符串表示不含这些值，不能按字符串缓存
    /// </summary>
    private static bool CapturesValues(LambdaExpression expression)
    {
        var finder = new CapturedValueFinder();
        finder.Visit(expression);
        return finder.Found;
    }

    private sealed class CapturedValueFinder : ExpressionVisitor
    {
        public bool Found { get; private set; }

        protected override Expression VisitConstant(ConstantExpression node)
        {
            // Null constants and string, decimal, enum or primitive constants do not count,
            // because their values show in the text key. Any other constant, such as a closure
            // object or a DateTime, sets Found, which then stays true for the rest of the walk.
            Found |= node.Value is { } value && value is not (string or decimal or Enum) && !value.GetType().IsPrimitive;
            return node;
        }
    }
}

/// <summary>
/// 表达式缓存Key
/// </summary>
internal sealed class ExpressionCacheKey : IEquatable<ExpressionCacheKey>
{
    /// <summary>
    /// The key pairs the delegate type with the lambda text. For example, x =&gt; x.Id as
    /// Func&lt;Order, int&gt; and as Func&lt;User, int&gt; print the same text but get different
    /// keys through _delegateType.
    /// </summary>
    private readonly Type _delegateType;
    private readonly string _expressionString;
    private readonly int _hashCode;

    public ExpressionCacheKey(LambdaExpression expression)
    {
        _delegateType = expression.Type;
        _expressionString = expression.ToString();
        _hashCode = HashCode.Combine(_delegateType, _expressionString);
    }

    public bool Equals(ExpressionCacheKey other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        // Strings compare ordinally, so lambdas that differ only in a parameter name, like x =>
        // x.Id and y => y.Id, are distinct keys.
        return _delegateType == other._delegateType &&
               _expressionString == other._expressionString;
    }

    public override bool Equals(object obj) =>
        obj is ExpressionCacheKey other && Equals(other);

    public override int GetHashCode() => _hashCode;
}

/// <summary>
/// 表达式缓存统计
/// </summary>
public class ExpressionCacheStats
{
    /// <summary>
    /// 已编译的表达式数量
    /// </summary>
    public int CompiledExpressionCount { get; init; }

    /// <summary>
    /// 表达式字符串缓存数量
    /// </summary>
    public int ExpressionStringCount { get; init; }
}
