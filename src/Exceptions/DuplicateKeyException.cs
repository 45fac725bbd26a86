/*
 * Data-layer exceptions for a unique-key violation and for a missing entity. Both derive from
 * DataException and pass the entity type to it where one is given. Each builds its extra details
 * into the message at construction and repeats them ahead of the base text in ToString.
 */
using System;

namespace SyleZo.Core.Data.Exceptions
{
    /// <summary>
    /// 唯一键冲突异常
    /// 
    /// 当插入或更新操作违反唯一约束时抛出
    /// </summary>
    public class DuplicateKeyException : DataException
    {
        /// <summary>
        /// 重复的属性名
        /// </summary>
        public string? PropertyName { get; }
        
        /// <summary>
        /// 重复的属性值
        /// </summary>
        public object? PropertyValue { get; }
        
        /// <summary>
        /// 构造函数
        /// </summary>
        public DuplicateKeyException(Type entityType, string propertyName, object? propertyValue) 
            : base($"Duplicate key violation for entity '{entityType.Name}'. A record with {propertyName}='{propertyValue}' already exists.", entityType)
        {
            // Kept separate from the message so handlers can read which column and value collided
            // without parsing text.
            PropertyName = propertyName;
            PropertyValue = propertyValue;
        }
        
        /// <summary>
        /// 构造函数 - 不带属性信息
        /// </summary>
        public DuplicateKeyException(Type entityType) 
            : base($"Duplicate key violation for entity '{entityType.Name}'.", entityType)
        {
        }
        
        /// <summary>
        /// 构造函数 - 消息
        /// </summary>
        public DuplicateKeyException(string message) : base(message)
        {
        }
        
        /// <summary>
        /// 构造函数 - 消息和内部异常
        /// </summary>
        public DuplicateKeyException(string message, Exception innerException) 
            : base(message, innerException)
        {
        }
        
        /// <summary>
        /// 获取完整的错误信息
        /// </summary>
        public override string ToString()
        {
            // The property part appears only when PropertyName is non-empty. The type-only and
            // message constructors leave it null, so the part is omitted for them.
            var propInfo = !string.IsNullOrEmpty(PropertyName) 
                ? $", PropertyName: {PropertyName}, PropertyValue: {PropertyValue}" 
                : string.Empty;
            
            // Example: entity type Product, property Code and value 7 give a first line
            // "[DuplicateKeyException] EntityType: Product, PropertyName: Code, PropertyValue: 7",
            // followed by the base ToString.
            return $"[{nameof(DuplicateKeyException)}] EntityType: {EntityType?.Name}{propInfo}\n{base.ToString()}";
        }
    }
    
    /// <summary>
    /// 实体未找到异常
    /// </summary>
    public class EntityNotFoundException : DataException
    {
        /// <summary>
        /// 实体ID
        /// </summary>
        public object? EntityId { get; }
        
        /// <summary>
        /// 构造函数
        /// </summary>
        public EntityNotFoundException(Type entityType, object? entityId) 
            : base($"Entity '{entityType.Name}' with ID '{entityId}' was not found.", entityType)
        {
            // A null entityId is accepted and shows as empty text in the message, as in "with ID
            // ''".
            EntityId = entityId;
        }
        
        /// <summary>
        /// 构造函数 - 不带ID
        /// </summary>
        public EntityNotFoundException(Type entityType) 
            : base($"Entity '{entityType.Name}' was not found.", entityType)
        {
        }
        
        /// <summary>
        /// 构造函数 - 带内部异常
        /// </summary>
        public EntityNotFoundException(Type entityType, object? entityId, Exception innerException) 
            : base($"Entity '{entityType.Name}' with ID '{entityId}' was not found.", entityType, innerException)
        {
            EntityId = entityId;
        }
        
        /// <summary>
        /// 获取完整的错误信息
        /// </summary>
        public override string ToString()
        {
            // EntityId is null when the type-only constructor was used, so the line then ends with
            // "EntityId: " and nothing after it.
            return $"[{nameof(EntityNotFoundException)}] EntityType: {EntityType?.Name}, EntityId: {EntityId}\n{base.ToString()}";
        }
    }
}
