/*
 * Checks that saves fill audit fields from the current user, tenant and client IP on insert and
 * update. It also checks that an update sends one audit entry to the registered IAuditLogger,
 * listing only the changed fields with their old and new values. Create fixes one user, tenant and
 * IP for every test and enables RecordIpAddress, so the stored values are known in advance.
 */
using Microsoft.Extensions.DependencyInjection;
using SyleZo.Core.Auth;
using SyleZo.Core.Data.Audit;
using SyleZo.Core.Data.Interceptors;
using SyleZo.Core.Http;

namespace SyleZo.Core.Data.Tests;

public class RepositoryWriteTests
{
    /// <summary>
    /// Static, so Create and the assertions share the same ids.
    /// </summary>
    private static readonly Guid UserId = Guid.NewGuid();
    private static readonly Guid TenantId = Guid.NewGuid();

    private static TestDatabase Create(RecordingAuditLogger? audit = null) => new(services: s =>
    {
        s.AddSingleton<ICurrentUser>(new TestUser(UserId, "alice", TenantId));
        s.AddSingleton<IClientIpProvider>(new TestIp("10.0.0.7"));
        s.Configure<SaveInterceptorOptions>(o => o.RecordIpAddress = true);
        if (audit != null) s.AddSingleton<IAuditLogger>(audit);
    }, tables: typeof(Product));

    [Fact]
    public async Task Inserts_fill_the_audit_fields_from_the_current_user()
    {
        using var db = Create();
        var repo = db.Repo<Product>();

        // An empty Guid id is replaced on insert, as the NotEqual check below shows.
        var single = new Product { Id = Guid.Empty, Name = "a" };
        Assert.Equal(1, await repo.InsertAsync(single));
        // The returned entity's id matches the second row in name order.
        var returned = await repo.InsertReturnEntityAsync(new Product { Name = "b" });
        Assert.Equal(2, await repo.InsertBatchAsync([new Product { Name = "c" }, new Product { Name = "d" }]));

        Assert.NotEqual(Guid.Empty, single.Id);
        var stored = await repo.GetListAsync(p => true, p => p.Name);
        Assert.Equal(["a", "b", "c", "d"], stored.Select(p => p.Name));
        Assert.Equal(returned.Id, stored[1].Id);
        Assert.All(stored, p =>
        {
            Assert.Equal((UserId, TenantId, "alice", "10.0.0.7"), (p.CreatedBy, p.TenantId, p.CreatedByName, p.CreatedIp));
            // CreatedAt is in UTC and falls within the last minute.
            Assert.InRange(p.CreatedAt, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        });
    }

    [Fact]
    public async Task Updates_fill_the_update_fields_and_audit_the_changed_fields()
    {
        var audit = new RecordingAuditLogger();
        using var db = Create(audit);
        var repo = db.Repo<Product>();
        // Price stays unchanged, so it must not appear among the audited changes.
        var product = new Product { Name = "old", Price = 1.5m };
        await repo.InsertAsync(product);

        product.Name = "new";
        Assert.Equal(1, await repo.UpdateAsync(product));

        var stored = (await repo.GetByIdAsync(product.Id))!;
        Assert.Equal(("new", UserId, "alice", "10.0.0.7"), (stored.Name, stored.UpdatedBy, stored.UpdatedByName, stored.UpdatedIp));
        Assert.NotNull(stored.UpdatedAt);
        var entry = Assert.Single(audit.Entries);
        Assert.Equal((AuditOperation.Update, product.Id.ToString(), UserId.ToString(), "10.0.0.7"), (entry.Operation, entry.EntityId, entry.UserId, entry.ClientIp));
        var name = Assert.Single(entry.Changes, c => c.FieldName == nameof(Product.Name));
        Assert.Equal(("old", "new"), (name.OldValue, name.NewValue));
        // UpdatedAt, filled during the update, counts as a change, while the untouched Price and
        // CreatedAt are left out.
        Assert.Contains(entry.Changes, c => c.FieldName == nameof(Product.UpdatedAt));
        Assert.DoesNotContain(entry.Changes, c => c.FieldName is nameof(Product.Price) or nameof(Product.CreatedAt));
    }
}
