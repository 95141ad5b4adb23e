// Stand-in of the platform's events: consumers registered in dependency injection get each published event while
// their plug-in is installed; plus the system-warning event of the admin area that plug-ins may add warnings to.
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Plugins;

namespace Nop.Services.Events
{
    public interface IConsumer<in TEvent>
    {
        Task HandleEventAsync(TEvent eventMessage);
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    public class EventPublisher : IEventPublisher
    {
        private readonly IServiceProvider _serviceProvider;

        public EventPublisher(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            var plugins = _serviceProvider.GetRequiredService<PluginRegistry>();
            foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
                if (plugins.IsInstalled(consumer.GetType()))
                    await consumer.HandleEventAsync(@event);
        }
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Recommendation,
        CopyrightRemovalKey,
        Warning,
        Fail
    }

    public class SystemWarningModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    /// <summary>Published while the admin area gathers its system warnings; consumers add to the list.</summary>
    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}
