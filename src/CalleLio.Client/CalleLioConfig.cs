/*
 * Holds the service base address, publishable key and per-request timeout, which defaults to ten
 * seconds.
 */
using System;

namespace CalleLio.Client
{
    public sealed record CalleLioConfig(Uri BaseUrl, string PublishableKey)
    {
        public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(10);
    }
}
