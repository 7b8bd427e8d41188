using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using TorroZo.Abstractions;

namespace TorroZo;

/// <summary>
/// Restme's queue client on RabbitMQ (ConnectionStrings:RabbitMq, an amqp:// URI). Each send declares the exchange
/// (durable, of the given type), the queue and its binding with the routing key, then publishes the message as JSON,
/// persistent when asked, and waits for the broker's confirmation. One connection is opened on the first send and
/// reopened when lost. A send that fails is logged and gives false.
/// </summary>
public class Rest : IQueueProvider, IAsyncDisposable
{
    private readonly ConnectionFactory _factory;
    private readonly ILogger<Rest> _logger;
    private readonly SemaphoreSlim _connectionLock = new(1, 1);
    private IConnection? _connection;

    public Rest(IConfiguration configuration, ILogger<Rest> logger)
    {
        _factory = new ConnectionFactory { Uri = new Uri(configuration.GetConnectionString("RabbitMq")!) };
        _logger = logger;
    }

    public Task<bool> QueuemeAsync<T>(T message, string queueName, string routingKey, string exchange, bool durable,
        bool exclusive, bool autoDelete, string exchangeType, bool persistent) =>
        PublishAsync(message, queueName, routingKey, exchange, durable, exclusive, autoDelete, exchangeType, persistent);

    public async Task<bool> PublishAsync<T>(T message, string queueName, string routingKey, string exchange, bool queueDurable,
        bool queueExclusive, bool queueAutoDelete, string exchangeType, bool persistent, CancellationToken cancellationToken = default)
    {
        try
        {
            var connection = await GetConnectionAsync(cancellationToken);
            await using var channel = await connection.CreateChannelAsync(new CreateChannelOptions(true, true), cancellationToken);
            await channel.ExchangeDeclareAsync(exchange, exchangeType, durable: true, autoDelete: false, cancellationToken: cancellationToken);
            await channel.QueueDeclareAsync(queueName, queueDurable, queueExclusive, queueAutoDelete, cancellationToken: cancellationToken);
            await channel.QueueBindAsync(queueName, exchange, routingKey, cancellationToken: cancellationToken);
            var properties = new BasicProperties
            {
                ContentType = "application/json",
                DeliveryMode = persistent ? DeliveryModes.Persistent : DeliveryModes.Transient,
                Type = typeof(T).Name
            };
            await channel.BasicPublishAsync(exchange, routingKey, true, properties, JsonSerializer.SerializeToUtf8Bytes(message),
                cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not send {MessageType} to {Exchange}/{RoutingKey} ({Queue})", typeof(T).Name, exchange,
                routingKey, queueName);
            return false;
        }
    }

    private async Task<IConnection> GetConnectionAsync(CancellationToken cancellationToken)
    {
        if (_connection is { IsOpen: true } open)
            return open;
        await _connectionLock.WaitAsync(cancellationToken);
        try
        {
            if (_connection is not { IsOpen: true })
            {
                if (_connection != null)
                    await _connection.DisposeAsync();
                _connection = await _factory.CreateConnectionAsync(cancellationToken);
            }
            return _connection;
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>Closes the connection; safe to call again (the container may dispose it as both of its services)</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _connection, null) is { } connection)
            await connection.DisposeAsync();
    }
}
