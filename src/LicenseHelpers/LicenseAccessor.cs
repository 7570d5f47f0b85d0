using System.Runtime.CompilerServices;

namespace LicenseHelpers
{
    /// <summary>
    /// Each member calls ApplicationEvents.Instance() afresh instead of keeping the context.
    /// </summary>
    internal static class LicenseAccessor
    {
        [SpecialName]
        public static LicenseModel.LicenseContext GetLicenseContext() => ApplicationEvents.Instance();
        /// <summary>
        /// Returns the override-aware type, not the raw product type.
        /// </summary>
        [SpecialName]
        public static ValidationStatus GetCurrentProductType() => ApplicationEvents.Instance().ReadEffectiveType();
    }
}
