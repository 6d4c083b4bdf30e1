/*
 * Event consumer for the current subsystem that names its queue after the subsystem. It binds both
 * the subsystem's own event keys and the brand-wide global ones, then hands each delivery to
 * DomainEventConsumer's handling.
 */
using AgileLabs.MessageQueue.RabbitMq;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client.Events;
using IxvaVel.Buses.Settings;
using MeldeZo.Central.ServiceHost.MessageConsumers.EventConsumers;
using System.Collections.Generic;
using IxvaVel;

namespace MeldeZo.Central.ServiceHost.MessageConsumers;

public class SubSystemEventConsumer : DomainEventConsumer
{
    private readonly IAppHostConfig _appHostConfig;

    public string BrandName { get; }

    public string SubSystemName { get; }

    public SubSystemEventConsumer(DefaultMessageConnectionSetting connectionSetting, ILogger<SubSystemEventConsumer> logger,
        EventHandlerMappingManager eventHandlerMappingManager, IHostApplicationLifetime applicationLifetime,
        IServiceProvider serviceProvider,
        IAppHostConfig appHostConfig) : base(connectionSetting, logger, eventHandlerMappingManager, applicationLifetime, serviceProvider)
    {
        _appHostConfig = appHostConfig;
        // Both names are computed once and stored, so the queue name and bindings use the values
        // read here.
        BrandName = _appHostConfig.BrandName.ToLower();
        SubSystemName = _appHostConfig.SubSystemName.GetLownerName();
    }

    public override string QueueName => $"events_{this.SubSystemName}";


    /// <summary>
    /// Each pattern has three fixed words before #, matching the three segments DomainEventConsumer
    /// strips. "shop.global.event.user.created" leaves the event key "user.created", while a bare
    /// "shop.global.event" leaves an empty key and is rejected.
    /// </summary>
    public override List<string> BindRoutingKeyPattern => new List<string>
    {
        $"{BrandName}.{SubSystemName}.event.#",
        $"{BrandName}.global.event.#"
    };
}
