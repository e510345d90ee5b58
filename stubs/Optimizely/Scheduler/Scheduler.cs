// Stand-in for Optimizely CMS 12 (EPiServer.Scheduler): scheduled jobs, run on demand as an admin runs them, and their log.
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.PlugIn;
using EPiServer.Shell;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Scheduler
{
    public abstract class ScheduledJobBase
    {
        public bool IsStoppable { get; protected set; }

        public abstract string Execute();
        public virtual void Stop() { }

        protected void OnStatusChanged(string statusMessage) { }
    }

    public class ScheduledJobLogItem
    {
        public bool Succeeded { get; set; }
        public string Message { get; set; }
    }

    public interface IScheduledJobLogRepository { }

    /// <summary>The [ScheduledPlugIn] jobs of the loaded assemblies; runs one now (Execute's message or the exception's is returned).</summary>
    public class ScheduledJobExecutor
    {
        private static readonly Lazy<IReadOnlyList<Type>> Jobs = new Lazy<IReadOnlyList<Type>>(() =>
            ShellTypes.WithAttribute<ScheduledPlugInAttribute>().Where(typeof(ScheduledJobBase).IsAssignableFrom).ToList());

        private readonly IServiceProvider _services;

        public ScheduledJobExecutor(IServiceProvider services) { _services = services; }

        /// <summary>Runs the job named by its class name; null when there is none.</summary>
        public ScheduledJobLogItem Run(string name)
        {
            var job = Jobs.Value.FirstOrDefault(t => t.Name == name);
            if (job == null) return null;
            var item = new ScheduledJobLogItem();
            try
            {
                item.Message = ((ScheduledJobBase)ActivatorUtilities.CreateInstance(_services, job)).Execute();
                item.Succeeded = true;
            }
            catch (Exception e)
            {
                item.Message = e.Message;
            }
            return item;
        }
    }
}
