/*
 * Retries an async attempt up to MaxAttempts times, waiting before each try for a delay looked up
 * by attempt number. An attempt that returns false or throws anything but cancellation uses up its
 * slot, and cancellation propagates to the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CalleLio.Client
{
    public sealed class ReconnectPolicy
    {
        /// <summary>
        /// Default backoff in seconds: 1, 2, 4, 8, 15.
        /// </summary>
        private static readonly TimeSpan[] DefaultDelays =
        {
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(4),
            TimeSpan.FromSeconds(8),
            TimeSpan.FromSeconds(15),
        };

        private readonly IReadOnlyList<TimeSpan> _delays;
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;

        public ReconnectPolicy(int maxAttempts = 5,
            IReadOnlyList<TimeSpan>? delays = null,
            Func<TimeSpan, CancellationToken, Task>? delay = null)
        {
            // A null or empty list falls back to the defaults, so DelayFor always has an element
            // to index.
            _delays = delays is { Count: > 0 } ? delays : DefaultDelays;
            // The wait can be replaced, for example by one that completes immediately.
            _delay = delay ?? Task.Delay;
            MaxAttempts = maxAttempts;
        }

        public int MaxAttempts { get; }

        public TimeSpan DelayFor(int attempt)
        {
            // Attempt 1 maps to the first delay. Attempt 7 with five delays clamps to the last (15
            // s by default), and 0 or below maps to the first.
            return _delays[Math.Clamp(attempt - 1, 0, _delays.Count - 1)];
        }

        public async Task<bool> RunAsync(Func<int, CancellationToken, Task<bool>> attempt,
            CancellationToken cancellationToken = default)
        {
            for (var index = 1; index <= MaxAttempts; index++)
            {
                // The wait precedes every try, the first included, so with defaults the first
                // attempt starts after 1 s. If MaxAttempts is 0 or less, the loop returns false
                // without waiting.
                await _delay(DelayFor(index), cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    if (await attempt(index, cancellationToken).ConfigureAwait(false)) return true;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    // A failed attempt just consumes the slot.
                }
            }

            return false;
        }
    }
}
