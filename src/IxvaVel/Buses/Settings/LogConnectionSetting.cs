/*
 * ConnectionSetting subtype for the log connection; it adds no members.
 */
using AgileLabs.MessageQueue.RabbitMq;

namespace IxvaVel.Buses.Settings;

public class LogConnectionSetting : ConnectionSetting
{
}
