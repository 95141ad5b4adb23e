// Stand-in of the platform's log: entries kept in memory, shown by the shop's admin pages.
using System.Collections.Concurrent;
using Nop.Core.Domain.Customers;

namespace Nop.Services.Logging;

public interface ILogger
{
    Task WarningAsync(string message, Exception exception = null, Customer customer = null);

    Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
}

public record LogEntry(string Level, string Message, string Exception, int? CustomerId, DateTime CreatedOnUtc);

public class DefaultLogger : ILogger
{
    public ConcurrentQueue<LogEntry> Entries { get; } = new();

    public Task WarningAsync(string message, Exception exception = null, Customer customer = null) =>
        InsertAsync("Warning", message, exception, customer);

    public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) =>
        InsertAsync("Error", message, exception, customer);

    private Task InsertAsync(string level, string message, Exception exception, Customer customer)
    {
        // The platform's log also stores the IP address and the page and referrer URLs; none of
        // these are kept here.
        Entries.Enqueue(new LogEntry(level, message, exception?.ToString(), customer?.Id, DateTime.UtcNow));
        return Task.CompletedTask;
    }
}
