// Stand-in of the platform's core helpers: its exception type, e-mail check and the async helpers of IQueryable
// (here the queries run in memory, so each helper finishes at once).
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace Nop.Core;

public class NopException : Exception
{
    public NopException()
    {
    }

    public NopException(string message) : base(message)
    {
    }

    public NopException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

public static class CommonHelper
{
    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

    public static bool IsValidEmail(string email) =>
        !string.IsNullOrWhiteSpace(email) && EmailPattern.IsMatch(email.Trim());
}

public static class AsyncIQueryableExtensions
{
    public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source) =>
        Task.FromResult(source.FirstOrDefault());

    public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate) =>
        Task.FromResult(source.FirstOrDefault(predicate));

    public static Task<int> CountAsync<T>(this IQueryable<T> source) =>
        Task.FromResult(source.Count());

    public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source) =>
        Task.FromResult(source.ToList());

    public static Task<bool> AnyAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate) =>
        Task.FromResult(source.Any(predicate));
}
