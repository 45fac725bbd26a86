/*
 * Exercises option and exception types without a database: the retry delay formula, concurrency
 * token generation by strategy, building DataException from error codes, and the text and
 * conversion of concurrency exceptions.
 */
using SyleZo.Core.Data.Configuration;
using SyleZo.Core.Data.Entities;
using SyleZo.Core.Data.Exceptions;
using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Data.Tests;

public class ConcurrencyAndExceptionTests
{
    [Fact]
    public void Retry_delay_doubles_up_to_the_cap_or_stays_flat_without_backoff()
    {
        var options = new ConcurrencyOptions();
        // The default base delay is 100 ms, doubled per attempt. Attempt 3 gives 100 × 2³ = 800,
        // and attempt 6 would give 6400 but is capped at 5000.
        Assert.Equal(100, options.CalculateRetryDelay(0));
        Assert.Equal(800, options.CalculateRetryDelay(3));
        Assert.Equal(5000, options.CalculateRetryDelay(6));

        // Without backoff every attempt waits the base 100 ms.
        options.UseExponentialBackoff = false;
        Assert.Equal(100, options.CalculateRetryDelay(6));
    }

    private sealed class PrefixGenerator : IConcurrencyTokenGenerator
    {
        public object Generate(object? currentToken) => $"next-{currentToken}";
    }

    [Fact]
    public void Token_generation_follows_the_strategy()
    {
        // The Version strategy adds one to the current token; the default strategy ignores it and
        // returns 32 lowercase hex characters.
        Assert.Equal(8, new ConcurrencyTokenAttribute { Strategy = ConcurrencyTokenGenerationStrategy.Version }.GenerateToken(7));
        Assert.Matches("^[0-9a-f]{32}$", (string)new ConcurrencyTokenAttribute().GenerateToken()!);
        // A Custom strategy creates the generator type and passes it the current token.
        var custom = new ConcurrencyTokenAttribute { Strategy = ConcurrencyTokenGenerationStrategy.Custom, CustomGeneratorType = typeof(PrefixGenerator) };
        Assert.Equal("next-a", custom.GenerateToken("a"));
    }

    [Fact]
    public void Error_codes_build_data_exceptions()
    {
        // The message names the entity passed in, and ToString begins with the code's name and
        // number, here DeleteNotSupported and 3.
        var fromCode = DataException.FromErrorCode(DatabaseErrorCode.DeleteNotSupported, "User");
        Assert.Equal(DatabaseErrorCode.DeleteNotSupported, fromCode.ErrorCode);
        Assert.Equal(DatabaseErrorCode.DeleteNotSupported, ((AppFriendlyException)fromCode).ErrorCode);
        Assert.Contains("User", fromCode.Message);
        Assert.StartsWith("[DataException] ErrorCode: DeleteNotSupported (3)", fromCode.ToString());

        var inner = new InvalidOperationException("boom");
        var wrapped = DatabaseErrorCode.DatabaseError.ToDataException(inner);
        Assert.Same(inner, wrapped.InnerException);
        Assert.Equal(DatabaseErrorCode.DatabaseError, ((AppFriendlyException)wrapped).ErrorCode);

        // Throw raises the exception and records the given type as EntityType.
        var thrown = Assert.Throws<DataException>(() => DatabaseErrorCode.UpdateNotSupported.Throw(typeof(string), "x"));
        Assert.Equal(typeof(string), thrown.EntityType);
        Assert.StartsWith("[DataException] ", new DataException("plain").ToString());
    }

    [Fact]
    public void Concurrency_exceptions_describe_the_conflict()
    {
        // The last two arguments feed the text as current version 3 and expected version 2.
        var versionConflict = new DataConcurrencyException(typeof(string), 5, 3, 2);
        Assert.Contains("CurrentVersion: 3, ExpectedVersion: 2", versionConflict.ToString());

        // Conversion yields an entry for the Version property that carries the database value 3
        // and the original value 2.
        var converted = DbUpdateConcurrencyException.FromDataConcurrencyException(versionConflict);
        Assert.Equal("Version", converted.Entries[0].PropertyName);
        Assert.Equal(3, converted.Entries[0].DatabaseValue);
        Assert.Contains("Database value: 3, Original value: 2", converted.Message);
    }
}
