/*
 * Reads and writes object properties by name through compiled expression delegates, so reflection
 * runs once per key. The untyped GetValue and SetValue key their caches by the instance's runtime
 * type and the property name, build the delegate once with CreateGetter or CreateSetter, and reuse
 * it. The typed GetValue takes the name from a lambda and keys by Func<T, TProperty> plus that
 * name. All three caches are static ConcurrentDictionary instances shared by every caller and
 * emptied together by Clear.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SyleZo.Core.Data;

/// <summary>
/// 属性访问器缓存 - 消除重复的属性反射操作
/// 
/// 工作原理：
/// 1. 缓存属性 getter/setter 委托
/// 2. 支持强类型的属性访问
/// 3. 线程安全
/// </summary>
internal static class PropertyAccessorCache
{
    /// <summary>
    /// 属性 getter 缓存
    /// </summary>
    private static readonly ConcurrentDictionary<
        PropertyAccessorKey,
        Func<object, object>> _getterCache = new();

    /// <summary>
    /// 强类型属性 getter 缓存
    /// </summary>
    private static readonly ConcurrentDictionary<
        PropertyAccessorKey,
        Delegate> _typedGetterCache = new();

    /// <summary>
    /// 属性 setter 缓存
    /// </summary>
    private static readonly ConcurrentDictionary<
        PropertyAccessorKey,
        Action<object, object>> _setterCache = new();

    /// <summary>
    /// 获取属性值（无类型）
    /// </summary>
    /// <param name="instance">实例对象</param>
    /// <param name="propertyName">属性名称</param>
    /// <returns>属性值</returns>
    public static object GetValue(object instance, string propertyName)
    {
        // Keying on the runtime type gives a derived instance its own getter, so a property
        // declared only on the subclass is still found.
        var type = instance.GetType();
        var key = new PropertyAccessorKey(type, propertyName);

        // A missing or unreadable property yields a getter that returns null, and that getter is
        // cached too. A null result here therefore cannot tell a missing property from a null
        // value.
        var getter = _getterCache.GetOrAdd(key, k => CreateGetter(k.Type, k.PropertyName));
        return getter(instance);
    }

    /// <summary>
    /// 获取强类型属性值
    /// </summary>
    /// <typeparam name="T">实例类型</typeparam>
    /// <typeparam name="TProperty">属性类型</typeparam>
    /// <param name="instance">实例对象</param>
    /// <param name="expression">属性表达式</param>
    /// <returns>属性值</returns>
    public static TProperty GetValue<T, TProperty>(T instance, Expression<Func<T, TProperty>> expression)
        where T : class
    {
        // Unlike the untyped overload, this key uses the static T, not instance.GetType(), and
        // holds the result type too through the delegate type Func<T, TProperty>.
        var propertyName = GetPropertyName(expression);
        // For example, GetValue(order, o => o.Id) with Func<Order, int> and GetValue(order, o =>
        // (object)o.Id) with Func<Order, object> are two separate entries, though both read Id.
        var key = new PropertyAccessorKey(typeof(Func<T, TProperty>), propertyName);

        var getter = _typedGetterCache.GetOrAdd(key, _ =>
            CreateTypedGetter<T, TProperty>(propertyName));

        return ((Func<T, TProperty>)getter)(instance);
    }

    /// <summary>
    /// 设置属性值
    /// </summary>
    public static void SetValue(object instance, string propertyName, object value)
    {
        var type = instance.GetType();
        var key = new PropertyAccessorKey(type, propertyName);

        var setter = _setterCache.GetOrAdd(key, k => CreateSetter(k.Type, k.PropertyName));
        // A missing or read-only property gives a cached no-op setter, so the call silently does
        // nothing. A value of the wrong type fails inside the compiled cast.
        setter(instance, value);
    }

    /// <summary>
    /// 清除缓存
    /// </summary>
    public static void Clear()
    {
        _getterCache.Clear();
        _typedGetterCache.Clear();
        _setterCache.Clear();
    }

    /// <summary>
    /// 获取缓存统计
    /// </summary>
    public static PropertyAccessorCacheStats GetStats()
    {
        return new PropertyAccessorCacheStats
        {
            GetterCount = _getterCache.Count,
            TypedGetterCount = _typedGetterCache.Count,
            SetterCount = _setterCache.Count
        };
    }

    /// <summary>
    /// 创建属性getter
    /// </summary>
    private static Func<object, object> CreateGetter(Type type, string propertyName)
    {
        // Only public instance properties are looked up, so static and non-public members lead to
        // the null getter below.
        var property = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);

        if (property is null || !property.CanRead)
        {
            return _ => null;
        }

        var instanceParam = Expression.Parameter(typeof(object), "instance");
        // The object parameter is cast to the runtime type and the result is boxed back to object,
        // as in instance => (object)((Order)instance).Total.
        var typedInstance = Expression.Convert(instanceParam, type);
        var propertyAccess = Expression.Property(typedInstance, property);
        var result = Expression.Convert(propertyAccess, typeof(object));
        var lambda = Expression.Lambda<Func<object, object>>(result, instanceParam);

        return lambda.Compile();
    }

    /// <summary>
    /// 创建强类型属性getter
    /// </summary>
    private static Func<T, TProperty> CreateTypedGetter<T, TProperty>(string propertyName)
    {
        var instanceParam = Expression.Parameter(typeof(T), "instance");
        // The property is resolved by name on the static type T. A name that T does not declare
        // throws here, inside GetOrAdd, so nothing is cached.
        var propertyAccess = Expression.Property(instanceParam, propertyName);
        // The conversion boxes a value-type property read as object, e.g. x => (object)x.Id.
        var lambda = Expression.Lambda<Func<T, TProperty>>(Expression.Convert(propertyAccess, typeof(TProperty)), instanceParam);

        return lambda.Compile();
    }

    /// <summary>
    /// 创建属性setter
    /// </summary>
    private static Action<object, object> CreateSetter(Type type, string propertyName)
    {
        var property = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);

        if (property is null || !property.CanWrite)
        {
            return (_, _) => { };
        }

        var instanceParam = Expression.Parameter(typeof(object), "instance");
        var valueParam = Expression.Parameter(typeof(object), "value");

        var typedInstance = Expression.Convert(instanceParam, type);
        // The value parameter is cast or unboxed to the property type. A boxed int passed for an
        // int property works, but a string does not.
        var typedValue = Expression.Convert(valueParam, property.PropertyType);

        var propertyAccess = Expression.Property(typedInstance, property);
        var assign = Expression.Assign(propertyAccess, typedValue);

        var lambda = Expression.Lambda<Action<object, object>>(assign, instanceParam, valueParam);
        return lambda.Compile();
    }

    /// <summary>
    /// 从表达式树获取属性名称
    /// </summary>
    private static string GetPropertyName<T, TProperty>(Expression<Func<T, TProperty>> expression)
    {
        // Accepts a plain member access such as x => x.Name. Through the next check it also
        // accepts a converted one such as x => (object)x.Id. Only the last member name is taken.
        if (expression.Body is MemberExpression member)
        {
            return member.Member.Name;
        }

        if (expression.Body is UnaryExpression unary && unary.Operand is MemberExpression memberFromUnary)
        {
            return memberFromUnary.Member.Name;
        }

        // Any other body, such as a method call or a constant, is rejected before a cache key is
        // built.
        throw new ArgumentException("表达式必须是属性访问表达式", nameof(expression));
    }
}

/// <summary>
/// 属性访问器缓存Key
/// </summary>
internal sealed class PropertyAccessorKey : IEquatable<PropertyAccessorKey>
{
    public Type Type { get; }
    public string PropertyName { get; }
    private readonly int _hashCode;

    /// <summary>
    /// Type holds the runtime instance type for the untyped caches, but a Func&lt;T, TProperty&gt;
    /// delegate type for the typed cache.
    /// </summary>
    public PropertyAccessorKey(Type type, string propertyName)
    {
        Type = type;
        PropertyName = propertyName;
        _hashCode = HashCode.Combine(type, propertyName);
    }

    public bool Equals(PropertyAccessorKey other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        // Property names compare ordinally, so Name and name are different keys.
        return Type == other.Type && PropertyName == other.PropertyName;
    }

    public override bool Equals(object obj) =>
        obj is PropertyAccessorKey other && Equals(other);

    public override int GetHashCode() => _hashCode;
}

/// <summary>
/// 属性访问器缓存统计
/// </summary>
public class PropertyAccessorCacheStats
{
    /// <summary>
    /// getter 缓存数量
    /// </summary>
    public int GetterCount { get; init; }

    /// <summary>
    /// 强类型 getter 缓存数量
    /// </summary>
    public int TypedGetterCount { get; init; }

    /// <summary>
    /// setter 缓存数量
    /// </summary>
    public int SetterCount { get; init; }
}
