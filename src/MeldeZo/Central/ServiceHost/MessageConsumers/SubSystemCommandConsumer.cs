/*
 * Command consumer tied to the current subsystem. It reads the brand and subsystem names from
 * IAppHostConfig once, at construction, and uses them to name its queue and its single routing
 * binding. Message handling itself is inherited from CommandConsumer.
 */
using System.Collections.Generic;
using AgileLabs.MessageQueue.RabbitMq;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using IxvaVel.Buses.Settings;
using MeldeZo.Central.ServiceHost.MessageConsumers.CommandConsumers;
using System;
using IxvaVel;

namespace MeldeZo.Central.ServiceHost.MessageConsumers;

public class SubSystemCommandConsumer : CommandConsumer
{
    private readonly IAppHostConfig _appHostConfig;

    public string BrandName { get; }

    public string SubSystemName { get; }

    public SubSystemCommandConsumer(DefaultMessageConnectionSetting defaultMessageConnectionSetting,
        ILogger<SubSystemCommandConsumer> logger,
        CommandHandlerManager commandHandlerManager,
        IHostApplicationLifetime hostApplicationLifetime,
        IServiceProvider serviceProvider,
        IAppHostConfig appHostConfig) : base(defaultMessageConnectionSetting, logger, commandHandlerManager, hostApplicationLifetime, serviceProvider)
    {
        _appHostConfig = appHostConfig;
        // A null config or brand name throws here; ToLower uses the current culture.
        BrandName = _appHostConfig.BrandName.ToLower();
        SubSystemName = _appHostConfig.SubSystemName.GetLownerName();
    }
    /// <summary>
    /// For a SubSystemName of "orders" this gives "commands_orders".
    /// </summary>
    public override string QueueName => $"commands_{this.SubSystemName}";
    /// <summary>
    /// A new list is built on each access; with brand "Shop" and subsystem "orders" the pattern is
    /// "shop.orders.command.#", where # matches zero or more further words in a RabbitMQ topic
    /// binding.
    /// </summary>
    public override List<string> BindRoutingKeyPattern => new List<string>
    {
        $"{BrandName}.{SubSystemName}.command.#"
    };
}
