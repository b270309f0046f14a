/*
 * Reports the license as valid: IsLicenseValid returns true without any checks.
 */
namespace Resto.Front.Api.ECRXConnectGE.Service.Project
{
    internal static class LicenseValidation
    {
        public static bool IsLicenseValid() => true;
    }
}
