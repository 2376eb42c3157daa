// Compile-only stand-in for the WPF-UI library (used on non-Windows builds; Windows builds reference the real WPF-UI package).
using System;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Abstractions;

namespace Wpf.Ui.DependencyInjection;

public static class ServiceCollectionExtensions
{
    /// <summary>Registers an <see cref="INavigationViewPageProvider"/> that resolves pages from the container.</summary>
    public static IServiceCollection AddNavigationViewPageProvider(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddSingleton<INavigationViewPageProvider, ServiceProviderPageProvider>();
        return services;
    }

    private sealed class ServiceProviderPageProvider(IServiceProvider serviceProvider) : INavigationViewPageProvider
    {
        public object? GetPage(Type pageType)
        {
            ArgumentNullException.ThrowIfNull(pageType);
            return serviceProvider.GetService(pageType);
        }
    }
}
