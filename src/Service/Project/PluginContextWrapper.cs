/*
 * Exposes the static PluginContext services through an interface, so ReportManager and Validator
 * receive them by constructor. The members are virtual and can be overridden.
 */
using Resto.Front.Api.ECRXConnectGE.Interfaces;

namespace Resto.Front.Api.ECRXConnectGE.Service.Project
{
    internal class PluginContextWrapper : IPluginContextWrapper
    {
        public virtual ILog Log => PluginContext.Log;
        public virtual IOperationService OperationService => PluginContext.Operations;
        public virtual IPluginIntegrationService PluginIntegrationService => PluginContext.Integration;
        public virtual INotificationService NotificationService => PluginContext.Notifications;
    }
}
