/*
 * Provides helpers on IWorkContextCore for reading typed values from its Items dictionary and for
 * obtaining loggers. Named loggers come from the context's own ILoggerFactory, and the bootstrap
 * logger comes from the global AgileLabContexts context.
 */
namespace IxvaVel.Authentications
{
    using AgileLabs;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;

    public static class WorkContextExtensions
    {
        public static T GetItemValue<T>(this IWorkContextCore workContext, string key)
        {
            return workContext.Items.GetValue<T>(key);
        }
        
        public static ILogger GetLogger(this IWorkContextCore workContext, string loggerName)
        {
            return workContext.ServiceProvider.GetService<ILoggerFactory>().CreateLogger(loggerName);
        }
        
        public static ILogger GetBootstrapLogger(this IWorkContextCore workContext)
        {
            return AgileLabContexts.Context.BootstrapLogger;
        }
        
        
        internal static T GetValue<T>(this System.Collections.Generic.IDictionary<object, object> items, string key)
        {
            // A missing key and a value of another type both return default(T), for example null
            // for AccountInfo or 0 for long, so callers cannot tell the two apart.
            if (items.TryGetValue(key, out var value) && value is T typedValue)
            {
                return typedValue;
            }
            return default(T);
        }
    }
}
