using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain
{
    /// <summary>
    /// The account levels this integration holds an account against: the whole
    /// account and the reseller level.
    /// </summary>
    internal static class VirtualminAccountLevels
    {
        /// <summary><c>null</c> is the whole account and is always supported.</summary>
        public static bool IsSupported(PanelAccountLevel? level)
            => !level.HasValue || level.GetValueOrDefault() == PanelAccountLevel.Reseller;
    }
}
