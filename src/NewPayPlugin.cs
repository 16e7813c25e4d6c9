/*
 * Sets up the plugin when iikoFront creates it and tears it down on Dispose. It first points
 * Serilog at a log file beside the assembly. It then builds an Autofac container from iikoFront's
 * services, the plugin's services and every class marked [Precreation], and stores the container
 * in PluginContext. Next it creates each precreated class at once and registers those that are
 * payment processors with iikoFront. Dispose undoes these steps in reverse: registrations, then
 * the container, then the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autofac;
using Plugin.App.Interfaces;
using Plugin.App.Services;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Plugin.Sdk.Wpf.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Serilog;
using FrontContext = Resto.Front.Api.PluginContext;
using PluginContext = Plugin.Sdk.Wpf.PluginContext;

namespace Plugin.App
{
    /// <summary>
    /// The class iikoFront creates: builds the container, creates the [Precreation] classes and
    /// registers the payment processors among them.
    /// </summary>
    public sealed class NewPayPlugin : IFrontPlugin
    {
        /// <summary>
        /// Holds the handles that RegisterPaymentSystem returns, one per processor; Dispose
        /// disposes each one.
        /// </summary>
        private readonly List<IDisposable> _registrations = new List<IDisposable>();

        public NewPayPlugin()
        {
            var assembly = typeof(NewPayPlugin).Assembly;
            // Set before the container is built, because the container registers this same logger
            // instance.
            Log.Logger = new LoggerConfiguration().WriteTo.File(Path.Combine(Path.GetDirectoryName(assembly.Location), "Plugin.App.log")).CreateLogger();

            var builder = new ContainerBuilder();
            builder.RegisterInstance(Log.Logger).As<ILogger>();
            builder.RegisterInstance(FrontContext.Operations).As<IOperationService>();
            builder.RegisterInstance(FrontContext.Notifications).As<INotificationService>();
            // Credentials are read once at start and shared as a single instance.
            builder.RegisterInstance(FrontContext.Operations.GetCredentials()).As<ICredentials>();
            // Open generic as a single instance, so each BaseConfigurationService<T> type is one
            // shared object. A config that ViewService saves is therefore the one PurchaseService
            // and DiagnosticService read on their next call.
            builder.RegisterGeneric(typeof(BaseConfigurationService<>)).SingleInstance();
            builder.RegisterType<PurchaseService>().As<IPurchaseService>().SingleInstance();
            builder.RegisterType<ViewService>().As<IViewService>().SingleInstance();
            builder.RegisterType<DiagnosticService>().As<IDiagnosticService>().SingleInstance();
            builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance();
            // The ?. skips the null entries that LoadableTypes can return.
            var precreated = LoadableTypes(assembly).Where(type => type?.GetCustomAttribute<PrecreationAttribute>() != null).ToArray();
            builder.RegisterTypes(precreated).AsSelf().SingleInstance();
            // Stored before the loop below resolves anything from it.
            PluginContext.Container = builder.Build();

            foreach (var type in precreated)
            {
                // Resolving creates every precreated class now, not only processors; only those
                // implementing IPaymentProcessor are registered with iikoFront.
                if (PluginContext.Container.Resolve(type) is IPaymentProcessor processor)
                {
                    _registrations.Add(FrontContext.Operations.RegisterPaymentSystem(processor));
                }
            }
        }

        /// <summary>
        /// Where there is no WPF its types don't load; the others are still given.
        /// </summary>
        private static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                // This array holds the types that loaded and null for each that failed.
                return exception.Types;
            }
        }

        public void Dispose()
        {
            // Registrations go first, then the container, which disposes the disposable singletons
            // it created; the log is flushed last so nothing written during disposal is lost.
            _registrations.ForEach(registration => registration.Dispose());
            PluginContext.Container.Dispose();
            Log.CloseAndFlush();
        }
    }
}
