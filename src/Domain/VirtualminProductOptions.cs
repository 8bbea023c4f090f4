using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain;

/// <summary>
/// The optional per-product settings Virtualmin works with, read out of a product's keys.
/// </summary>
/// <param name="QuotaBlocks">The disk quota in 1 KB Virtualmin blocks, or null to leave the package quota untouched.</param>
/// <param name="BandwidthBytes">The monthly bandwidth limit in bytes, or null to leave it untouched.</param>
/// <param name="LetsEncrypt">Whether account creation should ask for a free Let's Encrypt certificate.</param>
internal sealed record VirtualminProductOptions(long? QuotaBlocks, long? BandwidthBytes, bool LetsEncrypt)
{
    /// <summary>The product keys these settings are read from; the quota and bandwidth keys are in megabytes. Unknown keys are ignored.</summary>
    public const string DiskQuotaMbKey = "diskQuotaMb";
    public const string BandwidthMbKey = "bandwidthMb";
    public const string LetsEncryptKey = "letsEncrypt";

    /// <summary>The largest value a megabyte key accepts.</summary>
    public const long MaxMegabytes = 10_000_000;

    private const long BytesPerMegabyte = 1024 * 1024;

    /// <summary>Nothing set: every limit left at what the package already had.</summary>
    public static VirtualminProductOptions None { get; } = new(null, null, LetsEncrypt: false);

    /// <summary>Reads the settings out of raw product keys. A missing key leaves that setting unset; a value that cannot be read fails.</summary>
    public static bool TryRead(IReadOnlyDictionary<string, string>? raw, out VirtualminProductOptions options)
    {
        // Every early return leaves options as None, so a failed read never hands back part of the
        // settings.
        options = None;
        if (raw is null)
        {
            // Having no keys at all is not an error, and everything stays unset.
            return true;
        }

        long? quotaBlocks = null;
        long? bandwidthBytes = null;
        var letsEncrypt = false;

        if (raw.TryGetValue(DiskQuotaMbKey, out var disk))
        {
            if (!TryMegabytes(disk, out var megabytes))
            {
                return false;
            }

            // One megabyte is 1024 blocks, so 500 MB gives 512,000 blocks. With the 10,000,000
            // cap, the product stays well inside long.
            quotaBlocks = megabytes * BytesPerMegabyte / VirtualminFigures.QuotaBlockBytes;
        }

        if (raw.TryGetValue(BandwidthMbKey, out var bandwidth))
        {
            if (!TryMegabytes(bandwidth, out var megabytes))
            {
                return false;
            }

            // For example, 500 MB gives 524,288,000 bytes.
            bandwidthBytes = megabytes * BytesPerMegabyte;
        }

        // bool.TryParse takes "true" or "false" in any case. Anything else, including empty, fails
        // the whole read.
        if (raw.TryGetValue(LetsEncryptKey, out var flag) && !bool.TryParse(flag, out letsEncrypt))
        {
            return false;
        }

        options = new VirtualminProductOptions(quotaBlocks, bandwidthBytes, letsEncrypt);
        return true;
    }

    /// <summary>A whole-megabyte figure in the accepted range; an empty or out-of-range value is not a figure.</summary>
    private static bool TryMegabytes(string? text, out long megabytes)
    {
        if (long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out megabytes))
        {
            // Zero is refused. Leaving the key out is the way to keep the package's limit.
            return megabytes is >= 1 and <= MaxMegabytes;
        }

        return false;
    }
}
