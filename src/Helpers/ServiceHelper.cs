/*
 * Gives static access to the running MAUI app's dependency-injection container and resolves a
 * service by its type.
 */
using Microsoft.Extensions.DependencyInjection;

namespace MideVik.Helpers
{
    public static class ServiceHelper
    {
        public static TService GetService<TService>()
            => Current.GetService<TService>();

        public static IServiceProvider Current
            => Microsoft.Maui.IPlatformApplication.Current.Services;
    }
}
