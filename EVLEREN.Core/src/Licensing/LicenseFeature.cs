/*
 * String names of licensable features, plus one array that groups all four into the advanced
 * routing set.
 */
namespace EVLEREN.Core.Licensing
{
    public static class LicenseFeature
    {
        public const string RoutingDesigner = "RoutingDesigner";
        public const string ReplayPreview = "ReplayPreview";
        public const string RoutingPresets = "RoutingPresets";
        public const string ProfileGeneration = "ProfileGeneration";

        /// <summary>
        /// Holds all four constants above, in declaration order, for checks that must cover the
        /// whole group.
        /// </summary>
        public static readonly string[] AdvancedRoutingFeatures = new[]
        {
            RoutingDesigner,
            ReplayPreview,
            RoutingPresets,
            ProfileGeneration
        };
    }
}
