/*
 * Maps the host's company name to a brand profile by searching a fixed two-entry table. Create
 * throws when nothing matches, and the two Try methods return null instead. Each successful call
 * builds a new BrandProfile from the shared host context.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.LoyaltyPosAssistant.Interfaces;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project
{
    public sealed class BrandProfileFactory
    {
        /// <summary>
        /// Searched in order with FirstOrDefault, so if two entries shared a Publisher or a Brand,
        /// only the first one could ever be returned.
        /// </summary>
        private static readonly BrandProfileDefinition[] Definitions = new[]
        {
            new BrandProfileDefinition(
                Brand: Brand.Braratro,
                Publisher: "braratro",
                BrandFolder: "braratro",
                ServiceName: "braratroCard5POS",
                HostExeName: "braratroCard5.Pos.Host.exe",
                BizFallbackUri: "https://braratro.cards"
            ),

            new BrandProfileDefinition(
                Brand: Brand.Talrodex,
                Publisher: "Talrodex",
                BrandFolder: "Talrodex",
                ServiceName: "TalrodexLoyaltyPOS",
                HostExeName: "TalrodexLoyaltyPOS.Host.exe",
                BizFallbackUri: "https://loyalty.talrodex.live"
            )
        };

        private readonly IHostContext hostContext;

        public BrandProfileFactory(IHostContext hostContext)
        {
            this.hostContext = hostContext;
        }

        public BrandProfile Create()
        {
            // An empty AppBrand, which is the detection fallback, matches no entry and ends up
            // here with the value quoted in the message.
            return TryGetByPublisher(hostContext.AppBrand)
                ?? throw new BrandDetectionException(
                    "Unable to resolve product brand." +
                    $" Unknown product Company attribute value: '{hostContext.AppBrand}'.");
        }

        public BrandProfile TryGetByPublisher(string publisher)
        {
            // Ordinal ignore-case comparison, so "TALRODEX" matches the "Talrodex" entry; a null
            // publisher matches nothing because every table Publisher is non-null.
            return Definitions
                .FirstOrDefault(d => string.Equals(
                    d.Publisher, publisher, StringComparison.OrdinalIgnoreCase))
                is { } def
                ? new BrandProfile(def, hostContext)
                : null;
        }

        public BrandProfile TryGet(Brand brand)
        {
            // Returns null for any Brand value that has no row in the table.
            return Definitions.FirstOrDefault(d => d.Brand == brand) is { } def
                ? new BrandProfile(def, hostContext)
                : null;
        }
    }
}
