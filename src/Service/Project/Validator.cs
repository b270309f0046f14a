/*
 * Checks that the CompanyName and BankName settings are filled in; ECRX combines them into the
 * posId it sends on unlock. Every missing name adds a message to error, and the method returns
 * false when any message was added.
 */
using Resto.Front.Api.ECRXConnectGE.Extensions;
using Resto.Front.Api.ECRXConnectGE.Interfaces;
using Resto.Front.Api.ECRXConnectGE.Resource;
using System;
using Resto.Front.Api.ECRXConnectGE.Properties;

namespace Resto.Front.Api.ECRXConnectGE.Service.Project
{
    internal class Validator : IValidator
    {
        private const string _logNullMessage = "is null or empty.";
        private readonly ILog _log;

        public Validator(IPluginContextWrapper pluginContext)
        {
            _log = pluginContext.Log;
        }

        public bool IsValidConfig(out string error)
        {
            _log.StartMethod(string.Empty);
            var result = true;
            // Messages are joined with no separator. When both names are missing, error reads
            // "CompanyName , " plus the resource text, followed directly by "BankName , " plus the
            // same text.
            error = String.Empty;
            if (string.IsNullOrEmpty(Settings.Default.CompanyName))
            {
                _log.DebugError("CompanyName , " + _logNullMessage);
                error += "CompanyName , " + Resource.Resource.IsNullOrEmpty;
            }
            if (string.IsNullOrEmpty(Settings.Default.BankName))
            {
                _log.DebugError("BankName , " + _logNullMessage);
                error += "BankName , " + Resource.Resource.IsNullOrEmpty;
            }
            if (!string.IsNullOrEmpty(error))
                result = false;
            _log.FinishMethod("error is", error);
            return result;
        }
    }
}
