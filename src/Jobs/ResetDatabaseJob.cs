/*
 * Scheduled job that empties the Brivenia content items table through the client's
 * TruncateDatabase. It can be stopped, but the stop flag only changes the returned message,
 * because the truncation is a single call.
 */
using Brivenia.Optimizely.Extensions;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;

namespace Brivenia.Optimizely.Jobs;

[ScheduledPlugIn(DisplayName = "Brivenia Reset Database Job", SortIndex = 2003)]
public class ResetDatabaseJob : ScheduledJobBase
{
    private bool _stopSignaled;

    public Injected<IScheduledJobLogRepository> ScheduledJobLogRepository { get; set; }

    public ResetDatabaseJob()
    {
        // Marks the job as stoppable, so Stop can be called while it runs.
        IsStoppable = true;
    }

    public override void Stop()
    {
        _stopSignaled = true;
    }

    public override string Execute()
    {
        OnStatusChanged($"Starting execution of {this.GetType()}");

        var briveniaClient = ServiceLocator.Current.GetInstance<IBriveniaClient>();
        briveniaClient.TruncateDatabase();

        return _stopSignaled ? "Stop of job was called" : "Successfully reset the database table BriveniaContentItems";
    }
}
