/*
 * Registers a RabbitMQ-backed bus and the connection settings used for publishing. Four settings
 * singletons, one per exchange ("ex_default", "ex_consumererrors", "ex_log", "ex_monitor"), are
 * built the same way. Each loads the same "MessageQueueSettings:DefaultMqHost" connection string,
 * takes its AppId from the host application name and turns compression off. Each has its own type,
 * so a consumer picks an exchange by the type it requests. The publish pool singleton resolves
 * DefaultMessageConnectionSetting from the container, so that setting is built the first time the
 * pool is resolved.
 */
using AgileLabs.MessageQueue.RabbitMq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using IxvaVel.Buses;
using IxvaVel.Buses.Settings;
using AgileLabs;
using AgileLabs.WebApp;

namespace IxvaVel
{
    public class ServiceBusRegistry : IServiceRegister, IApplicationConfigOrder
    {
        public int Order => 1;

        public void ConfigureServices(IServiceCollection services, AgileLabs.WebApp.Hosting.AppBuildContext buildContext)
        {
            // Captured by the factories below, which read the section when each singleton is first
            // resolved, not during registration.
            IConfiguration configuration = buildContext.Configuration;
            // Scoped, so each request scope gets its own bus instance, while the settings and pool
            // below are shared.
            services.AddScoped<IBus, RabbitMqBus>();

            services.AddSingleton(serviceProvider =>
            {
                IHostEnvironment hostingEnvironment = serviceProvider.GetRequiredService<IHostEnvironment>();
                DefaultMessageConnectionSetting defaultMessageConnectionSetting = new DefaultMessageConnectionSetting();
                defaultMessageConnectionSetting.LoadFromConnectionString(configuration.GetSection("MessageQueueSettings:DefaultMqHost").Value);
                defaultMessageConnectionSetting.AppId = hostingEnvironment.ApplicationName;
                defaultMessageConnectionSetting.Exchange = "ex_default";
                defaultMessageConnectionSetting.Compression = CompressionTypes.None;
                return defaultMessageConnectionSetting;
            });

            services.AddSingleton(serviceProvider =>
            {
                ILogger<DefaultBizMessagePublishPool> logger = serviceProvider.GetRequiredService<ILogger<DefaultBizMessagePublishPool>>();
                DefaultMessageConnectionSetting connectionSetting = serviceProvider.GetRequiredService<DefaultMessageConnectionSetting>();
                IHostApplicationLifetime hostApplicationLifetime = serviceProvider.GetRequiredService<IHostApplicationLifetime>();
                // The pool is named "ApiCoreBiz" and receives the application lifetime along with
                // the default exchange setting.
                return new DefaultBizMessagePublishPool("ApiCoreBiz", connectionSetting, logger, hostApplicationLifetime);
            });

            services.AddSingleton(serviceProvider =>
            {
                IHostEnvironment hostingEnvironment = serviceProvider.GetRequiredService<IHostEnvironment>();
                // Same host as the default setting, but the distinct type routes its users to the
                // consumer-errors exchange.
                ErrorMessageConnectionSetting errorMessageConnectionSetting = new ErrorMessageConnectionSetting();
                errorMessageConnectionSetting.LoadFromConnectionString(configuration.GetSection("MessageQueueSettings:DefaultMqHost").Value);
                errorMessageConnectionSetting.AppId = hostingEnvironment.ApplicationName;
                errorMessageConnectionSetting.Exchange = "ex_consumererrors";
                errorMessageConnectionSetting.Compression = CompressionTypes.None;
                return errorMessageConnectionSetting;
            });

            services.AddSingleton(serviceProvider =>
            {
                IHostEnvironment hostingEnvironment = serviceProvider.GetRequiredService<IHostEnvironment>();
                // Registered by concrete type, so only code that requests LogConnectionSetting
                // gets the "ex_log" exchange.
                LogConnectionSetting logConnectionSetting = new LogConnectionSetting();
                logConnectionSetting.LoadFromConnectionString(configuration.GetSection("MessageQueueSettings:DefaultMqHost").Value);
                logConnectionSetting.AppId = hostingEnvironment.ApplicationName;
                logConnectionSetting.Exchange = "ex_log";
                logConnectionSetting.Compression = CompressionTypes.None;
                return logConnectionSetting;
            });

            services.AddSingleton(serviceProvider =>
            {
                IHostEnvironment hostingEnvironment = serviceProvider.GetRequiredService<IHostEnvironment>();
                // The variable name differs from its type, but resolution goes by the type
                // RequestTraceConnectionSetting.
                RequestTraceConnectionSetting requestTraceLogConnectionSetting = new RequestTraceConnectionSetting();
                requestTraceLogConnectionSetting.LoadFromConnectionString(configuration.GetSection("MessageQueueSettings:DefaultMqHost").Value);
                requestTraceLogConnectionSetting.AppId = hostingEnvironment.ApplicationName;
                requestTraceLogConnectionSetting.Exchange = "ex_monitor";
                requestTraceLogConnectionSetting.Compression = CompressionTypes.None;
                return requestTraceLogConnectionSetting;
            });
        }
    }
}
