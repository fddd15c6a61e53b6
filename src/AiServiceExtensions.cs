using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

namespace Peach.Ai.Chat.Sdk
{
    public static class AiServiceExtensions
    {
        /// <summary>
        /// Adds Peach.Ai.Chat.Sdk controllers directly into the host app's own
        /// MVC application parts, without requiring a separate service registration call.
        /// This allows host apps to route to our controllers directly using
        /// standard route attributes corresponding to the client SDK.
        /// </summary>
        /// <param name="builder"></param>
        /// <returns></returns>
        public static IMvcBuilder AddPeachAIController(this IMvcBuilder builder)
        {
            // Any type from this assembly works as the anchor, because the whole assembly becomes
            // an application part and every controller in it is discovered.
            var assembly = typeof(PeachAiPreviewController).Assembly;
            // AddControllersAsServices makes the container resolve controllers, so their
            // dependencies must be registered there.
            builder.AddApplicationPart(assembly).AddControllersAsServices();
            return builder;
        }

        /// <summary>
        /// Use when you dont have to integrate into an existing MvcBuilder
        /// </summary>
        /// <param name="services"></param>
        /// <returns></returns>
        public static IMvcBuilder AddPeachAIController(this IServiceCollection services)
        {
            return services.AddMvc().AddPeachAIController();
        }
    }
}
