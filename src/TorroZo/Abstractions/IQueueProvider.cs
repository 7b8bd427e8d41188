namespace TorroZo.Abstractions;

/// <summary>
/// Sends a message to a queue through an exchange, declaring the exchange, the queue and its binding first
/// </summary>
public interface IQueueProvider
{
    /// <summary>True once the broker has taken the message; false when it could not be sent</summary>
    Task<bool> PublishAsync<T>(T message, string queueName, string routingKey, string exchange, bool queueDurable,
        bool queueExclusive, bool queueAutoDelete, string exchangeType, bool persistent, CancellationToken cancellationToken = default);
}
