using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.ECRXConnectGE.Interfaces;
using Resto.Front.Api.ECRXConnectGE.Service.PaymentProcessor;
using Resto.Front.Api.ECRXConnectGE.Service.Storages;
using Resto.Front.Api.ECRXConnectGE.Subscriptions;
using System;

namespace Resto.Front.Api.ECRXConnectGE.Service.Project
{
    internal sealed class DependencyInjection : IDisposable
    {
        private bool _disposedValue;

        internal IHost ServiceHost { get; private set; }

        public DependencyInjection()
        {
            // The default builder also adds configuration and logging from the environment the
            // plugin runs in.
            var builder = Host.CreateDefaultBuilder();

            builder.ConfigureServices(RegisterServices);

            ServiceHost = builder.Build();
            // Start runs the hosted Subscription service straight away, so creating this object
            // activates the plugin's subscriptions.
            ServiceHost.Start();
        }

        /// <summary>
        /// Регистрируем сервисы которые будут жить во время работы плагина
        /// Регистрация каждого сервиса дает доступ в контексте и всем потокам до методов данного класса через наш сервис провайдер.
        /// Регистрация сервиса, позволяет создавать объекты сервиса когда это необходимо классам, которые его затребовали.
        /// Сервисы регистрируем в container-е в один метод в определенном порядке.
        /// Регистрация сервисов обеспечивает нам единую точку управления жизненным циклом сервисов.
        /// </summary>
        private void RegisterServices(HostBuilderContext context, IServiceCollection services)
        {
            services.AddSingleton<IAddButtonToPluginsMenu, AddButtonToPluginsMenu>();
            services.AddSingleton<IPluginContextWrapper, PluginContextWrapper>();
            services.AddSingleton<IPaymentProcessor, ECRXPaymentProcessor>();
            services.AddSingleton<IClosedDocument, ClosedDocument>();
            services.AddSingleton<IReportManager, ReportManager>();
            services.AddSingleton<ICafeSession, CafeSession>();
            services.AddSingleton<IValidator, Validator>();
            services.AddSingleton<IStorage, Storage>();
            // Subscription is the only hosted service and is started and stopped together with the
            // host.
            services.AddHostedService<Subscription>();
            // The database context is a singleton, so one instance is shared for the plugin's
            // whole lifetime and across all threads.
            services.AddSingleton<PluginDbContext>();
        }

        private void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Disposing the host also disposes every singleton that the container created.
                    ServiceHost.Dispose();
                }
                _disposedValue = true;
            }

        }

        public void Dispose()
        {
            // Не изменяйте этот код. Разместите код очистки в методе "Dispose(bool disposing)".
            Dispose(disposing: true);
            // There is no finalizer in this class; the call only skips finalization for subclasses
            // that might add one.
            GC.SuppressFinalize(this);
        }
    }
}
