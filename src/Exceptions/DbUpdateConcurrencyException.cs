/*
 * An exception that carries one or more concurrency conflict entries, each naming an entity, a
 * property, and the database and original values. Constructors that take entries build the message
 * from them and keep a read-only copy; the message-only constructors keep an empty list.
 * EntityType and EntityId report the first entry, or null when there are none.
 * FromDataConcurrencyException turns a version conflict into a single Version entry, and the
 * extensions class builds version or token entries for callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SyleZo.Core.Data.Exceptions
{
    /// <summary>
    /// 更新并发异常
    /// 
    /// 当实体的并发令牌与数据库不匹配时抛出
    /// 提供详细的并发冲突信息
    /// </summary>
    public class DbUpdateConcurrencyException : DataException
    {
        /// <summary>
        /// 并发冲突的条目
        /// </summary>
        public IReadOnlyList<ConcurrencyConflictEntry> Entries { get; }
        
        /// <summary>
        /// 受影响的实体类型
        /// </summary>
        public Type? EntityType => Entries.FirstOrDefault()?.EntityType;
        
        /// <summary>
        /// 受影响的实体ID
        /// </summary>
        public object? EntityId => Entries.FirstOrDefault()?.EntityId;
        
        /// <summary>
        /// 构造函数
        /// </summary>
        public DbUpdateConcurrencyException(ConcurrencyConflictEntry entry) 
            : base(BuildMessage(new[] { entry }))
        {
            // Wraps the single entry in a list so Entries has the same read-only shape as in the
            // multi-entry constructors.
            Entries = new[] { entry }.ToList().AsReadOnly();
        }
        
        /// <summary>
        /// 构造函数 - 多实体
        /// </summary>
        public DbUpdateConcurrencyException(IEnumerable<ConcurrencyConflictEntry> entries) 
            : base(BuildMessage(entries))
        {
            // ToList copies the sequence, so later changes to the caller's collection do not alter
            // Entries.
            Entries = entries.ToList().AsReadOnly();
        }
        
        /// <summary>
        /// 构造函数 - 带内部异常
        /// </summary>
        public DbUpdateConcurrencyException(ConcurrencyConflictEntry entry, Exception? innerException) 
            : base(BuildMessage(new[] { entry }), innerException)
        {
            Entries = new[] { entry }.ToList().AsReadOnly();
        }
        
        /// <summary>
        /// 构造函数 - 多实体带内部异常
        /// </summary>
        public DbUpdateConcurrencyException(
            IEnumerable<ConcurrencyConflictEntry> entries, 
            Exception? innerException) 
            : base(BuildMessage(entries), innerException)
        {
            Entries = entries.ToList().AsReadOnly();
        }
        
        /// <summary>
        /// 构造函数 - 消息
        /// </summary>
        public DbUpdateConcurrencyException(string message) : base(message)
        {
            // No entries are known here, so EntityType and EntityId read as null.
            Entries = Array.Empty<ConcurrencyConflictEntry>();
        }
        
        /// <summary>
        /// 构造函数 - 消息和内部异常
        /// </summary>
        public DbUpdateConcurrencyException(string message, Exception innerException) 
            : base(message, innerException)
        {
            Entries = Array.Empty<ConcurrencyConflictEntry>();
        }
        
        /// <summary>
        /// 从现有 DataConcurrencyException 创建 DbUpdateConcurrencyException
        /// </summary>
        public static DbUpdateConcurrencyException FromDataConcurrencyException(DataConcurrencyException exception)
        {
            // Maps CurrentVersion to DatabaseValue and ExpectedVersion to OriginalValue, under the
            // fixed property name Version.
            var entry = new ConcurrencyConflictEntry
            {
                EntityType = exception.EntityType,
                EntityId = exception.EntityId,
                PropertyName = "Version",
                DatabaseValue = exception.CurrentVersion,
                OriginalValue = exception.ExpectedVersion
            };
            
            // The source exception becomes the inner exception, which keeps its stack trace
            // reachable.
            return new DbUpdateConcurrencyException(entry, exception);
        }
        
        /// <summary>
        /// 构建异常消息
        /// </summary>
        private static string BuildMessage(IEnumerable<ConcurrencyConflictEntry> entries)
        {
            var entryList = entries.ToList();
            // An empty sequence produces a generic sentence instead of one that names an entity.
            if (entryList.Count == 0)
            {
                return "Concurrency conflict detected during database update operation.";
            }
            
            var sb = new StringBuilder();
            sb.Append("Concurrency conflict detected for ");
            
            // Example for one entry: "Concurrency conflict detected for entity 'Order' with ID
            // '42' on property 'Version'. Database value: 3, Original value: 2." The ID clause is
            // dropped when EntityId is null.
            if (entryList.Count == 1)
            {
                var entry = entryList[0];
                sb.Append($"entity '{entry.EntityType?.Name ?? "Unknown"}' ");
                if (entry.EntityId != null)
                {
                    sb.Append($"with ID '{entry.EntityId}' ");
                }
                sb.Append($"on property '{entry.PropertyName}'. ");
                sb.Append($"Database value: {FormatValue(entry.DatabaseValue)}, ");
                sb.Append($"Original value: {FormatValue(entry.OriginalValue)}.");
            }
            else
            {
                sb.Append($"{entryList.Count} entities. ");
                // With several entries, each type name is only counted, not detailed. Two Order
                // entries and one User entry give "... for 3 entities.  Order: 2 conflict(s).
                // User: 1 conflict(s)." Entries without a type are grouped under Unknown.
                var groupedEntries = entryList.GroupBy(e => e.EntityType?.Name ?? "Unknown");
                foreach (var group in groupedEntries)
                {
                    sb.Append($" {group.Key}: {group.Count()} conflict(s).");
                }
            }
            
            return sb.ToString();
        }
        
        /// <summary>
        /// Byte arrays, such as rowversion-style tokens, print as Base64 rather than as the array
        /// type name, and null prints as the word null.
        /// </summary>
        private static string FormatValue(object? value)
        {
            return value switch
            {
                null => "null",
                byte[] bytes => Convert.ToBase64String(bytes),
                _ => value.ToString() ?? "null"
            };
        }
        
        /// <summary>
        /// 获取完整的错误信息
        /// </summary>
        public override string ToString()
        {
            // Builds a multi-line dump: each entry through ConcurrencyConflictEntry.ToString, then
            // the inner exception if there is one, then the stack trace, which stays empty until
            // the exception has been thrown.
            var sb = new StringBuilder();
            sb.AppendLine("[DbUpdateConcurrencyException]");
            sb.AppendLine($"Message: {Message}");
            sb.AppendLine($"Entries: {Entries.Count}");
            foreach (var entry in Entries)
            {
                sb.AppendLine($"  - {entry}");
            }
            if (InnerException != null)
            {
                sb.AppendLine($"InnerException: {InnerException}");
            }
            sb.AppendLine($"StackTrace: {StackTrace}");
            return sb.ToString();
        }
    }
    
    /// <summary>
    /// 并发冲突条目
    /// </summary>
    public class ConcurrencyConflictEntry
    {
        /// <summary>
        /// 实体类型
        /// </summary>
        public Type? EntityType { get; set; }
        
        /// <summary>
        /// 实体ID
        /// </summary>
        public object? EntityId { get; set; }
        
        /// <summary>
        /// 发生冲突的属性名
        /// </summary>
        public string PropertyName { get; set; } = string.Empty;
        
        /// <summary>
        /// 数据库中的值
        /// </summary>
        public object? DatabaseValue { get; set; }
        
        /// <summary>
        /// 实体中的原始值
        /// </summary>
        public object? OriginalValue { get; set; }
        
        /// <summary>
        /// 建议的新值（可选）
        /// </summary>
        public object? ProposedValue { get; set; }
        
        /// <summary>
        /// 重试次数
        /// </summary>
        public int RetryCount { get; set; }
        
        /// <summary>
        /// 格式化输出
        /// </summary>
        public override string ToString()
        {
            // A null EntityType prints as empty text. ProposedValue and RetryCount are not
            // included.
            return $"EntityType: {EntityType?.Name}, EntityId: {EntityId}, Property: {PropertyName}, " +
                   $"DatabaseValue: {FormatValue(DatabaseValue)}, OriginalValue: {FormatValue(OriginalValue)}";
        }
        
        /// <summary>
        /// Same formatting as the exception's helper, repeated here because that one is private.
        /// </summary>
        private static string FormatValue(object? value)
        {
            return value switch
            {
                null => "null",
                byte[] bytes => Convert.ToBase64String(bytes),
                _ => value.ToString() ?? "null"
            };
        }
    }
    
    /// <summary>
    /// 并发冲突条目的扩展方法
    /// </summary>
    public static class ConcurrencyConflictEntryExtensions
    {
        /// <summary>
        /// 创建版本号冲突条目
        /// </summary>
        public static ConcurrencyConflictEntry CreateVersionEntry(
            Type entityType, 
            object? entityId, 
            int databaseVersion, 
            int originalVersion)
        {
            // Versions are stored boxed as int, so readers must unbox them as int.
            return new ConcurrencyConflictEntry
            {
                EntityType = entityType,
                EntityId = entityId,
                PropertyName = "Version",
                DatabaseValue = databaseVersion,
                OriginalValue = originalVersion
            };
        }
        
        /// <summary>
        /// 创建并发令牌冲突条目
        /// </summary>
        public static ConcurrencyConflictEntry CreateTokenEntry(
            Type entityType, 
            object? entityId, 
            string propertyName,
            string? databaseToken, 
            string? originalToken)
        {
            // Stores the tokens as strings under the caller's property name, which allows token
            // columns other than Version.
            return new ConcurrencyConflictEntry
            {
                EntityType = entityType,
                EntityId = entityId,
                PropertyName = propertyName,
                DatabaseValue = databaseToken,
                OriginalValue = originalToken
            };
        }
    }
}
