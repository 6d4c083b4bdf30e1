// Stand-in for the outside AgileLabs framework (no registry serves it): the registration
// contracts, the work-context contracts and the small string, exception and date helpers that this
// host calls.
using Microsoft.Extensions.DependencyInjection;
using AgileLabs.WebApp.Hosting;
using AgileLabs.WorkContexts.WorkContextProperties;

namespace AgileLabs
{
    /// <summary>
    /// Found by the type finder and run once at start, ordered by <see cref="IApplicationConfigOrder"/>.
    /// </summary>
    public interface IServiceRegister
    {
        void ConfigureServices(IServiceCollection services, AppBuildContext buildContext);
    }

    public interface IApplicationConfigOrder
    {
        int Order { get; }
    }

    /// <summary>
    /// Marker: the start registers such a class scoped, as itself and as each of its interfaces.
    /// </summary>
    public interface IScoped
    {
    }

    public interface IWorkContextCore
    {
        IServiceProvider ServiceProvider { get; }

        WorkContextIdentityInfo Identity { get; }

        IDictionary<object, object> Items { get; }

        IEnumerable<T> ResolveAll<T>() => ServiceProvider.GetServices<T>();
    }

    public interface IWorkContextCoreSetter : IWorkContextCore
    {
        void SetIdentity(WorkContextIdentityInfo identity);
    }

    public static class StringExtention
    {
        public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);

        public static bool IsNullOrWhitespace(this string? value) => string.IsNullOrWhiteSpace(value);

        public static bool IsNotNullOrWhitespace(this string? value) => !string.IsNullOrWhiteSpace(value);
    }

    public static class ExceptionExtensions
    {
        /// <summary>
        /// The message of the exception and of every inner exception, outermost first.
        /// </summary>
        public static string FullMessage(this Exception exception)
        {
            var messages = new List<string>();
            for (Exception? current = exception; current != null; current = current.InnerException)
            {
                messages.Add(current.Message);
            }
            return string.Join(" --> ", messages);
        }
    }

    public static class DateTimeExtension
    {
        /// <summary>
        /// Seconds since 1970-01-01 UTC; a value that is not marked local is taken as UTC.
        /// </summary>
        public static long GetEpochSeconds(DateTime dateTime)
        {
            var utc = dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
            return new DateTimeOffset(utc).ToUnixTimeSeconds();
        }

        /// <summary>
        /// The UTC time of the given epoch seconds.
        /// </summary>
        public static DateTime FromEpochSeconds(long seconds) => DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
    }
}
