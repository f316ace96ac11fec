using System.Collections.Generic;

namespace DORDEDOR.Models
{
    public record Loop(string Id, string Name, string ThumbnailUrl, bool Free,
                       IReadOnlyList<string> Tags, int SortOrder, int Version = 1,
                       string Season = "", string? PreviewUrl = null,
                       string? StripePriceId = null, string? PreviewHdUrl = null,
                       string? HeroStillUrl = null, string? PermanentVideoUrl = null,
                       IReadOnlyDictionary<string, string>? VideoUrls = null)
    {
        // Landscape hero still: the window backdrop prefers it and falls back
        // to ThumbnailUrl for loops without one.
        public string? HeroImageUrl => HeroStillUrl ?? ThumbnailUrl;

        /// <summary>
        /// Only free loops expose a download source; paid loops always return null here, even when
        /// a permanent URL is stored.
        /// </summary>
        public string? DownloadSourceUrl => Free ? PermanentVideoUrl : null;

        // The tiered-video resolution to play for a window of this physical pixel
        // height. Heights up to 1080 map to "1080", up to 1440 to "1440"; anything
        // taller has no tier. Returns null when there is no map or it lacks that
        // rung, so callers fall back to the baseline video.
        public string? VariantForLargestDisplay(int maxDisplayPixelHeight)
        {
            if (VideoUrls == null) return null;
            string variant =
                maxDisplayPixelHeight <= 1080 ? "1080" :
                maxDisplayPixelHeight <= 1440 ? "1440" : null;
            // The chosen rung must also be present in the map. For example, a height of 1200 picks
            // "1440", but a map holding only "1080" yields null.
            return variant != null && VideoUrls.ContainsKey(variant) ? variant : null;
        }
    }
}
