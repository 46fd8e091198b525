/*
 * Abstracts the data channel: callers publish byte payloads to a topic with a reliability flag,
 * and listen for received data, participant joins and disconnection.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalleLio.Client
{
    public interface ICalleLioTransport
    {
        Task PublishDataAsync(byte[] data, bool reliable, string topic, CancellationToken cancellationToken = default);
        event Action<byte[], string>? DataReceived;          // data, sender identity
        event Action? ParticipantConnected;
        event Action? Disconnected;
    }
}
