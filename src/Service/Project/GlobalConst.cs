/*
 * Holds the plugin's name as one shared constant.
 */
namespace Resto.Front.Api.ECRXConnectGE.Service.Project
{
    internal class GlobalConst
    {
        internal const string PluginName = "ECRXConnectGE";
    }
}
