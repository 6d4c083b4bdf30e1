/*
 * Runs a single command while holding a Redis lock keyed by its CommandId, so that a concurrent
 * run holding the same id makes this run skip processing. SetCommand must be called before
 * ProcessCommand, because both the lock key and the argument passed to the processor come from
 * CurrentCommand. Processor lookup and the reflective Process call follow CommandConsumer, but the
 * processor is resolved from the injected service provider. The lock is released in a finally
 * block.
 */
using AgileLabs.Caching.Redis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using StackExchange.Redis;

using System.Reflection;

using IxvaVel.Buses.Commands;
using AgileLabs.AspNet.WebApis.Exceptions;

namespace MeldeZo.Central.ServiceHost.MessageConsumers.CommandConsumers
{
    public class CommandConsumerProcessor
    {
        private readonly IRedisClient _redisClient;
        private readonly ILogger<CommandConsumerProcessor> _logger;
        private readonly IServiceProvider _serviceProvider;
        private readonly CommandHandlerManager _commandHandlerManager;

        public CommandConsumerProcessor(IRedisClient redisClient, ILogger<CommandConsumerProcessor> logger
        , IServiceProvider serviceProvider, CommandHandlerManager commandHandlerManager)
        {
            _redisClient = redisClient;
            _logger = logger;
            _serviceProvider = serviceProvider;
            _commandHandlerManager = commandHandlerManager;
        }

        public Command CurrentCommand { get; private set; }

        public async Task ProcessCommand(string commandTypeKey, Type commandType, string bodyMessage)
        {

            // When the lock is already held, the method returns without processing and without any
            // error or log entry.
            if (!(await GetCommandLocker().ConfigureAwait(false)))
            {
                return;
            }
            try
            {


                var processType = _commandHandlerManager.GetCommandProcessorType(commandTypeKey);
                if (processType == null)
                {
                    throw new ApiException("", $"未找到Command:[{commandType.FullName}]对应的CommandProcssorType");
                }
                var commandHandler = _serviceProvider.GetRequiredService(processType);
                _logger.LogTrace("开始处理Command: " + commandType.FullName);
                await ((Task)processType.GetMethod("Process", new[] { commandType
                })!.Invoke(commandHandler, new object[]
                {
                    CurrentCommand
                })!).ConfigureAwait(false);
                _logger.LogTrace("Command:" + commandType.FullName + " 处理完成");

            }
            finally
            {
                // Release runs even when the processor lookup or the processor itself throws, so a
                // failed run does not keep the id locked until it expires.
                await ReleaseCommandLocker().ConfigureAwait(false);
            }
        }

        internal void SetCommand(Command command)
        {
            CurrentCommand = command;
        }

        private async Task<bool> GetCommandLocker()
        {
            // The lock expires after 120 seconds, so a run longer than that can overlap with
            // another run of the same id. The key and the value 1 must match those used in
            // ReleaseCommandLocker.
            return await _redisClient.LockTakeAsync($"lock:bizcusm:ltcmd:{CurrentCommand.CommandId}"
            , 1
            , TimeSpan.FromSeconds(120)).ConfigureAwait(false);
        }

        private async Task<bool> ReleaseCommandLocker()
        {
            // Uses the same key and value that GetCommandLocker took.
            return await _redisClient.LockReleaseAsync($"lock:bizcusm:ltcmd:{CurrentCommand.CommandId}"
            , 1).ConfigureAwait(false);
        }
    }
}
