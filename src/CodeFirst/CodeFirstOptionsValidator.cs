/*
 * Collects configuration errors for CodeFirstOptions into the supplied list instead of throwing.
 */
using SyleZo.Core.Configuration;

namespace SyleZo.Core.Data.CodeFirst;

/// <summary>
/// CodeFirst 配置验证器
/// </summary>
public class CodeFirstOptionsValidator : OptionsValidator<CodeFirstOptions>
{
    /// <inheritdoc />
    protected override void ValidateCore(CodeFirstOptions options, List<string> errors)
    {
        if (options.TimeoutSeconds <= 0)
        {
            errors.Add($"TimeoutSeconds 必须大于 0，当前值: {options.TimeoutSeconds}");
        }

        // Values over 600 are added as errors too, so 601 fails validation even though the message
        // reads as advice.
        if (options.TimeoutSeconds > 600)
        {
            errors.Add($"TimeoutSeconds 不建议超过 600 秒，当前值: {options.TimeoutSeconds}");
        }

        // OnlyTables 和 IgnoreTables 不能同时包含相同的表
        if (options.OnlyTables.Count > 0 && options.IgnoreTables.Count > 0)
        {
            // Names are compared ignoring case, so OnlyTables ["User"] with IgnoreTables ["user"]
            // reports User as a conflict.
            var overlap = options.OnlyTables.Intersect(options.IgnoreTables, StringComparer.OrdinalIgnoreCase).ToList();
            if (overlap.Count > 0)
            {
                errors.Add($"OnlyTables 和 IgnoreTables 存在冲突的表: {string.Join(", ", overlap)}");
            }
        }
    }
}
