/*
 * Checks that DatabaseOptions and CodeFirstOptions, registered through AddConfigurableOptions,
 * bind from the Database section and its CodeFirst subsection of an in-memory configuration. It
 * also checks that bad values surface as OptionsValidationException only when IOptions.Value is
 * first read, not when the provider is built. Build makes a fresh container for each test, so
 * settings never carry over between cases.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.Data.CodeFirst;
using SyleZo.Core.Data.Configuration;

namespace SyleZo.Core.Data.Tests;

public class OptionsTests
{
    private static IServiceProvider Build(Dictionary<string, string?> settings)
    {
        var services = new ServiceCollection();
        // The in-memory dictionary becomes the container's IConfiguration, and it is the only
        // configuration source these tests give the options.
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
        services.AddConfigurableOptions<DatabaseOptions>();
        services.AddConfigurableOptions<CodeFirstOptions>();
        return services.BuildServiceProvider();
    }

    [Fact]
    public void Options_bind_their_section_and_pass_validation()
    {
        var provider = Build(new()
        {
            ["Database:MainConnectionString"] = "Data Source=a.db",
            ["Database:DbType"] = "SQLite",
            ["Database:CodeFirst:TimeoutSeconds"] = "120",
        });

        var database = provider.GetRequiredService<IOptions<DatabaseOptions>>().Value;
        Assert.Equal("Data Source=a.db", database.MainConnectionString);
        // The string "SQLite" binds to the ProviderType member of the same name.
        Assert.Equal(ProviderType.SQLite, database.DbType);
        Assert.Equal(120, provider.GetRequiredService<IOptions<CodeFirstOptions>>().Value.TimeoutSeconds);
    }

    [Fact]
    public void Invalid_values_fail_when_the_options_are_read()
    {
        // Each value breaks one rule: a minimum pool above the maximum (50 > 10), a zero timeout,
        // and a table listed in both OnlyTables and IgnoreTables with only a difference in case,
        // which still has to be reported under "Users".
        var provider = Build(new()
        {
            ["Database:MainConnectionString"] = "Data Source=a.db",
            ["Database:MinPoolSize"] = "50",
            ["Database:MaxPoolSize"] = "10",
            ["Database:CodeFirst:TimeoutSeconds"] = "0",
            ["Database:CodeFirst:OnlyTables:0"] = "Users",
            ["Database:CodeFirst:IgnoreTables:0"] = "users",
        });

        // Validation runs on the Value read, so the exception is caught around that read, and
        // Failures is searched by property name rather than matched exactly.
        var database = Assert.Throws<OptionsValidationException>(() => provider.GetRequiredService<IOptions<DatabaseOptions>>().Value);
        Assert.Contains(database.Failures, f => f.Contains("MinPoolSize"));

        var codeFirst = Assert.Throws<OptionsValidationException>(() => provider.GetRequiredService<IOptions<CodeFirstOptions>>().Value);
        Assert.Contains(codeFirst.Failures, f => f.Contains("TimeoutSeconds"));
        Assert.Contains(codeFirst.Failures, f => f.Contains("Users"));
    }
}
