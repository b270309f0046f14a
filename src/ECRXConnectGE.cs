/*
 * Plugin entry point: the constructor builds the dependency container, resolves the config
 * validator from its service host, then checks the license and the configuration, and reports
 * success or failure to the front UI. The container is pushed onto the disposal stack before any
 * check runs, so Dispose still releases it when a check fails. Any exception during startup is
 * caught, shown as an error notification, logged, and followed by a request to shut the plugin
 * down.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.ECRXConnectGE.Extensions;
using Resto.Front.Api.ECRXConnectGE.Interfaces;
using Resto.Front.Api.ECRXConnectGE.Service.Project;
using Resto.Front.Api.Exceptions;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.ECRXConnectGE;

[PluginLicenseModuleId(21089418)]

public class ECRXConnectGE : IFrontPlugin
{
    /// <summary>
    /// Disposables owned by the plugin; Dispose pops them, so they are released in the reverse
    /// order of their push.
    /// </summary>
    private readonly Stack<IDisposable> _subscriptions = [];

    public ECRXConnectGE()
    {
        PluginLog.DebugInfo(PluginContext.Log, "Start ECRXConnectGE");

        try
        {
            var dependencyInjection =
                new DependencyInjection();
            var validator =
                dependencyInjection
                    .ServiceHost.Services.GetRequiredService<IValidator>();

            _subscriptions.Push(dependencyInjection);

            // The license check runs before config validation, so an unlicensed install reports
            // only the license message and its settings are never validated.
            if (!LicenseValidation.IsLicenseValid())
            {
                throw new PluginSettingsException(Resource.Resource.DeveloperLicenseIsNotSupported);
            }

            if (!validator.IsValidConfig(out var errorMessage))
            {
                throw new PluginSettingsException(errorMessage);
            }

            PluginContext.Operations.AddNotificationMessage(
                Resource.Resource.PluginStartedSuccessfully + " ECRXConnectGE",
                "ECRXConnectGE");

            PluginLog.DebugInfo(PluginContext.Log, "Plugin ECRXConnectGE started successfully");
        }
        catch (Exception ex)
        {
            PluginContext.Operations.AddErrorMessage(
                Resource.Resource.PluginFailedToStart + " ECRXConnectGE",
                "ECRXConnectGE");

            PluginLog.DebugError(
                PluginContext.Log,
                "Plugin not started",
                ex);

            PluginContext.Shutdown();
        }
    }

    public void Dispose()
    {
        while (_subscriptions?.Count > 0)
        {
            _subscriptions.Pop().Dispose();
        }
    }
}
