/*
 * Marks an entity property as a concurrency token and produces new token values for it.
 * GenerateToken either creates an instance of the type named in CustomGeneratorType or falls back
 * to DefaultConcurrencyTokenGenerator, which chooses a format from the strategy. The reflection
 * helpers find the marked property and read its attribute.
 */
using System;
using System.Linq;
using System.Reflection;

namespace SyleZo.Core.Data.Entities
{
    /// <summary>
    /// 并发令牌特性 - 标记属性为并发控制令牌
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class ConcurrencyTokenAttribute : Attribute
    {
        /// <summary>
        /// 是否启用自动生成
        /// 默认为true，每次更新时自动生成新的令牌值
        /// </summary>
        public bool AutoGenerate { get; set; } = true;

        /// <summary>
        /// 令牌生成策略
        /// </summary>
        public ConcurrencyTokenGenerationStrategy Strategy { get; set; }
        
        /// <summary>
        /// 自定义生成器类型（必须实现IConcurrencyTokenGenerator）
        /// </summary>
        public Type? CustomGeneratorType { get; set; }
    }
    
    /// <summary>
    /// 默认并发令牌生成器
    /// </summary>
    public class DefaultConcurrencyTokenGenerator : IConcurrencyTokenGenerator
    {
        /// <summary>
        /// Fixed at construction; every Generate call switches on it.
        /// </summary>
        private readonly ConcurrencyTokenGenerationStrategy _strategy;
        
        public DefaultConcurrencyTokenGenerator(ConcurrencyTokenGenerationStrategy strategy = ConcurrencyTokenGenerationStrategy.Guid)
        {
            _strategy = strategy;
        }
        
        public object Generate(object? currentToken)
        {
            // Guid gives 32 hex digits without hyphens, Timestamp a round-trip UTC string, and
            // Base64Random 24 Base64 characters from 16 bytes. Version returns an int one above
            // currentToken only when currentToken is a boxed int: 4 gives 5, while null or a
            // string gives 1. Any other strategy, including Custom, yields a Guid string.
            return _strategy switch
            {
                ConcurrencyTokenGenerationStrategy.Guid => Guid.NewGuid().ToString("N"),
                ConcurrencyTokenGenerationStrategy.Timestamp => DateTimeOffset.UtcNow.ToString("O"),
                ConcurrencyTokenGenerationStrategy.Version => (currentToken as int? ?? 0) + 1,
                ConcurrencyTokenGenerationStrategy.Base64Random => Convert.ToBase64String(Guid.NewGuid().ToByteArray()),
                _ => Guid.NewGuid().ToString("N")
            };
        }
    }
    
    /// <summary>
    /// 属性扩展方法
    /// </summary>
    public static class ConcurrencyTokenAttributeExtensions
    {
        /// <summary>
        /// 获取类型的并发令牌属性
        /// </summary>
        public static PropertyInfo? GetConcurrencyTokenProperty(this Type entityType)
        {
            // Returns only the first public property that carries the attribute, or null when none
            // does.
            return entityType.GetProperties()
                .FirstOrDefault(p => p.GetCustomAttributes(typeof(ConcurrencyTokenAttribute), true).Length > 0);
        }
        
        /// <summary>
        /// 检查属性是否是并发令牌
        /// </summary>
        public static bool IsConcurrencyToken(this PropertyInfo property)
        {
            return property.GetCustomAttributes(typeof(ConcurrencyTokenAttribute), true).Length > 0;
        }
        
        /// <summary>
        /// 获取并发令牌特性
        /// </summary>
        public static ConcurrencyTokenAttribute? GetConcurrencyTokenAttribute(this PropertyInfo property)
        {
            return property.GetCustomAttributes(typeof(ConcurrencyTokenAttribute), true)
                .FirstOrDefault() as ConcurrencyTokenAttribute;
        }
        
        /// <summary>
        /// 生成新的并发令牌值
        /// </summary>
        public static object? GenerateToken(this ConcurrencyTokenAttribute attribute, object? currentValue = null)
        {
            // Custom needs both the strategy and a type. Custom without a type goes to the default
            // generator, which returns a Guid string.
            if (attribute.Strategy == ConcurrencyTokenGenerationStrategy.Custom && attribute.CustomGeneratorType != null)
            {
                // Creates a new generator on every call through a parameterless constructor. The
                // explicit cast throws if the type does not implement IConcurrencyTokenGenerator.
                var generator = (IConcurrencyTokenGenerator?)Activator.CreateInstance(attribute.CustomGeneratorType);
                return generator?.Generate(currentValue) ?? Guid.NewGuid().ToString("N");
            }
            
            // 使用默认生成器
            var defaultGenerator = new DefaultConcurrencyTokenGenerator(attribute.Strategy);
            // A new default generator is built per call. Version tokens come back as int, all
            // others as string.
            return defaultGenerator.Generate(currentValue);
        }
    }
}
