/*
 * Scans once, at construction, for every class implementing ICommand, and pairs each with the
 * first class found that implements ICommandProcessor<T> for it, or with null. Entries are keyed
 * by the command's lowercased full type name, and the two getters only read from this cache
 * afterwards.
 */
using AgileLabs.TypeFinders;
using IxvaVel.Buses.Commands;

namespace MeldeZo.Central.ServiceHost.MessageConsumers.CommandConsumers
{
    public class CommandHandlerManager
    {
        /// <summary>
        /// Item1 holds the command type; Item2 holds its processor type or null.
        /// </summary>
        private Dictionary<string, Tuple<Type, Type?>> _commandTypeCache = new Dictionary<string, Tuple<Type, Type?>>();

        public CommandHandlerManager(ITypeFinder typeFinder)
        {
            var commandTypes = typeFinder.FindClassesOfType<ICommand>(true);
            foreach (var commandType in commandTypes)
            {
                var handlerType = typeof(ICommandProcessor<>).MakeGenericType(commandType);
                var processorType = typeFinder.FindClassesOfType(handlerType, true).FirstOrDefault();
                // Add throws if two command types lowercase to the same name, such as "A.Cmd" and
                // "a.cmd", so construction fails.
                _commandTypeCache.Add(commandType.FullName!.ToLower(), new Tuple<Type, Type?>(commandType, processorType));
            }
        }

        /// <summary>
        /// The dictionary uses the default case-sensitive comparer, so callers must pass an already
        /// lowercased key.
        /// </summary>
        public Type? GetCommandType(string commandTypeKey)
        {
            if (!_commandTypeCache.ContainsKey(commandTypeKey))
            {
                return null;
            }
            return _commandTypeCache[commandTypeKey].Item1;
        }

        public Type? GetCommandProcessorType(string commandTypeKey)
        {
            if (!_commandTypeCache.ContainsKey(commandTypeKey))
            {
                return null;
            }
            return _commandTypeCache[commandTypeKey].Item2;
        }
    }
}
