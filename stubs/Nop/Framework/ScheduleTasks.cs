// Stand-in for the nopCommerce host: schedule tasks, kept in the ScheduleTask table, and their runner.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;

namespace Nop.Core.Domain.ScheduleTasks
{
    public class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        /// <summary>Run period in seconds</summary>
        public int Seconds { get; set; }
        /// <summary>Assembly-qualified name of the IScheduleTask class</summary>
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
        public DateTime? LastStartUtc { get; set; }
        public DateTime? LastEndUtc { get; set; }
        public DateTime? LastSuccessUtc { get; set; }
    }
}

namespace Nop.Services.ScheduleTasks
{
    public interface IScheduleTask
    {
        Task ExecuteAsync();
    }

    public interface IScheduleTaskService
    {
        Task<ScheduleTask> GetTaskByTypeAsync(string type);
        Task<IList<ScheduleTask>> GetAllTasksAsync();
        Task InsertTaskAsync(ScheduleTask task);
        Task UpdateTaskAsync(ScheduleTask task);
        Task DeleteTaskAsync(ScheduleTask task);
    }

    public class ScheduleTaskService(IRepository<ScheduleTask> tasks) : IScheduleTaskService
    {
        public Task<ScheduleTask> GetTaskByTypeAsync(string type) =>
            string.IsNullOrWhiteSpace(type) ? Task.FromResult<ScheduleTask>(null)
                : tasks.Table.FirstOrDefaultAsync(task => task.Type.Trim() == type.Trim());

        public async Task<IList<ScheduleTask>> GetAllTasksAsync() =>
            await tasks.Table.OrderBy(task => task.Id).ToListAsync();

        public Task InsertTaskAsync(ScheduleTask task) => tasks.InsertAsync(task);

        public Task UpdateTaskAsync(ScheduleTask task) => tasks.UpdateAsync(task);

        public Task DeleteTaskAsync(ScheduleTask task) => tasks.DeleteAsync(task);
    }

    /// <summary>Runs a task: builds its class from the services, notes start, end and success; a failure is logged
    /// (and disables the task when it stops on error)</summary>
    public class ScheduleTaskRunner(IServiceProvider services, IScheduleTaskService taskService, Logging.ILogger logger)
    {
        /// <summary>
        /// A task exception is only logged, never rethrown, and the task runs even when Enabled is
        /// false; the host's runner takes extra flags for forcing a run and rethrowing.
        /// </summary>
        public async Task ExecuteAsync(ScheduleTask task)
        {
            var typeName = task.Type?.Split(',')[0].Trim();
            var type = System.Type.GetType(task.Type ?? string.Empty, false)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(typeName ?? string.Empty)).FirstOrDefault(t => t != null)
                ?? throw new Core.NopException($"Schedule task type '{task.Type}' not found");
            task.LastStartUtc = DateTime.UtcNow;
            await taskService.UpdateTaskAsync(task);
            try
            {
                await ((IScheduleTask)ActivatorUtilities.CreateInstance(services, type)).ExecuteAsync();
                task.LastSuccessUtc = DateTime.UtcNow;
            }
            catch (Exception exception)
            {
                task.Enabled &= !task.StopOnError;
                await logger.ErrorAsync($"Error while running the '{task.Name}' schedule task. {exception.Message}", exception);
            }

            task.LastEndUtc = DateTime.UtcNow;
            await taskService.UpdateTaskAsync(task);
        }

        /// <summary>Runs every enabled task whose period has passed since its last start</summary>
        public async Task RunDueTasksAsync()
        {
            foreach (var task in await taskService.GetAllTasksAsync())
                if (task.Enabled && (task.LastStartUtc == null || task.LastStartUtc.Value.AddSeconds(task.Seconds) <= DateTime.UtcNow))
                    await ExecuteAsync(task);
        }
    }
}
