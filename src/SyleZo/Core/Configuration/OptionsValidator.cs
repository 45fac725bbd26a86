/*
 * Turns an error-list check into IValidateOptions. Subclasses append messages in ValidateCore, and
 * Validate succeeds only if the list stays empty, otherwise it fails with every message. The
 * options name is ignored.
 */
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Configuration;

/// <summary>
/// 选项验证器基类，ValidateCore 收集到的错误使选项验证失败
/// </summary>
/// <typeparam name="TOptions">选项类型</typeparam>
public abstract class OptionsValidator<TOptions> : IValidateOptions<TOptions> where TOptions : class
{
    /// <inheritdoc />
    public ValidateOptionsResult Validate(string? name, TOptions options)
    {
        var errors = new List<string>();
        ValidateCore(options, errors);
        return errors.Count == 0 ? ValidateOptionsResult.Success : ValidateOptionsResult.Fail(errors);
    }

    /// <summary>
    /// 验证选项，将错误信息加入 errors
    /// </summary>
    protected abstract void ValidateCore(TOptions options, List<string> errors);
}
