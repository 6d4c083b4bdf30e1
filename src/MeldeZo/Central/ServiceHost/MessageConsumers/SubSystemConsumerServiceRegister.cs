/*
 * Registers the sub-system's message handling services. The handler managers and the command
 * processor are added in every environment. The queue consumers, the error-message consumer and
 * the two error-message tasks run as hosted services only in production.
 */
using AgileLabs;
using AgileLabs.WebApp.Hosting;
using MeldeZo.Central.ServiceHost.MessageConsumers.CommandConsumers;
using MeldeZo.Central.ServiceHost.MessageConsumers.ErrorMessageConsumers;
using MeldeZo.Central.ServiceHost.MessageConsumers.EventConsumers;
using MeldeZo.Central.ServiceHost.MessageConsumers.ScheduleTasks;

namespace MeldeZo.Central.ServiceHost.MessageConsumers;

public class SubSystemConsumerServiceRegister : IServiceRegister
{
    public int Order => 100;

    public void ConfigureServices(IServiceCollection services, AppBuildContext buildContext)
    {
        services.AddSingleton<CommandHandlerManager>();
        services.AddSingleton<EventHandlerMappingManager>();
        // Transient, so each resolve gets its own processor, while both managers above are shared
        // singletons.
        services.AddTransient<CommandConsumerProcessor>();

        // Handler managers and the command processor are registered in every environment, but the
        // queue consumers and the schedule tasks are hosted only in production.
        if (!buildContext.HostEnvironment.IsProduction())
            return;

        // Each of these is started and stopped together with the host.
        services.AddHostedService<SubSystemCommandConsumer>();
        services.AddHostedService<SubSystemEventConsumer>();
        services.AddHostedService<ErrorMessageConsumer>();
        services.AddHostedService<ConsumerErrorMessageQueueTask>();
        services.AddHostedService<ConsumerErrorMessageRetryTask>();
    }
}
