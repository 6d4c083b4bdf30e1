/*
 * ConnectionSetting subtype for the default message connection; it adds no members.
 */
using AgileLabs.MessageQueue.RabbitMq;

namespace IxvaVel.Buses.Settings;

public class DefaultMessageConnectionSetting : ConnectionSetting
{
}
