// Stand-in for Optimizely CMS 12 (EPiServer.Scheduler): scheduled jobs, run on demand as an admin runs them, and their log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EPiServer.PlugIn;
using EPiServer.Shell;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Scheduler
{
    public abstract class ScheduledJobBase
    {
        public bool IsStoppable { get; protected set; }
        public event EventHandler<string> StatusChanged;

        public abstract string Execute();
        public virtual void Stop() { }

        protected void OnStatusChanged(string statusMessage) => StatusChanged?.Invoke(this, statusMessage);
    }

    public class ScheduledJobLogItem
    {
        public string JobName { get; set; }
        public DateTime CompletedUtc { get; set; }
        public bool Succeeded { get; set; }
        public string Message { get; set; }
    }

    public interface IScheduledJobLogRepository
    {
        void Log(ScheduledJobLogItem item);
        IEnumerable<ScheduledJobLogItem> List(string jobName);
    }

    internal class ScheduledJobLogRepository : IScheduledJobLogRepository
    {
        private readonly List<ScheduledJobLogItem> _items = new List<ScheduledJobLogItem>();
        public void Log(ScheduledJobLogItem item) { lock (_items) _items.Add(item); }
        public IEnumerable<ScheduledJobLogItem> List(string jobName) { lock (_items) return _items.Where(i => jobName == null || i.JobName == jobName).ToList(); }
    }

    public class ScheduledJobInfo
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public int SortIndex { get; set; }
        public Type Type { get; set; }
    }

    /// <summary>The [ScheduledPlugIn] jobs of the loaded assemblies; runs one now (Execute's message or the exception's is logged and returned).</summary>
    public class ScheduledJobExecutor
    {
        private static readonly Lazy<IReadOnlyList<ScheduledJobInfo>> Jobs = new Lazy<IReadOnlyList<ScheduledJobInfo>>(() =>
            ShellTypes.WithAttribute<ScheduledPlugInAttribute>().Where(typeof(ScheduledJobBase).IsAssignableFrom)
                .Select(t => (Type: t, Attribute: t.GetCustomAttribute<ScheduledPlugInAttribute>()))
                .Select(j => new ScheduledJobInfo { Name = j.Type.Name, DisplayName = j.Attribute.DisplayName ?? j.Type.Name, SortIndex = j.Attribute.SortIndex, Type = j.Type })
                .OrderBy(j => j.SortIndex).ToList());

        private readonly IServiceProvider _services;
        private readonly IScheduledJobLogRepository _log;

        public ScheduledJobExecutor(IServiceProvider services, IScheduledJobLogRepository log) { _services = services; _log = log; }

        public IEnumerable<ScheduledJobInfo> List() => Jobs.Value;

        /// <summary>Runs the job named by its class name, full class name or display name; null when there is none.</summary>
        public ScheduledJobLogItem Run(string name)
        {
            var job = Jobs.Value.FirstOrDefault(j => name == j.Name || name == j.Type.FullName || name == j.DisplayName);
            if (job == null) return null;
            var item = new ScheduledJobLogItem { JobName = job.Name };
            try
            {
                item.Message = ((ScheduledJobBase)ActivatorUtilities.CreateInstance(_services, job.Type)).Execute();
                item.Succeeded = true;
            }
            catch (Exception e)
            {
                item.Message = e.Message;
            }
            item.CompletedUtc = DateTime.UtcNow;
            _log.Log(item);
            return item;
        }
    }
}
