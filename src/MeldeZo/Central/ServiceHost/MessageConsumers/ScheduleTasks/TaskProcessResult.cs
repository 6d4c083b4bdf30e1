/*
 * Result object handed to each RunTask call, holding one settable flag, IgnoreWaitAndContinue.
 */
namespace MeldeZo.Central.ServiceHost.MessageConsumers.ScheduleTasks;

public class TaskProcessResult
{
    public TaskProcessResult()
    {
        
    }
    public bool IgnoreWaitAndContinue { get; set; }
}
