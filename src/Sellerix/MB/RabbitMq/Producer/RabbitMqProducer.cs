using Microsoft.Extensions.Logging;
using RabbitMQ.Client.Exceptions;
using Sellerix.MB.RabbitMq.Interfaces;
using Sellerix.MB.RabbitMq.Base;
using Sellerix.MB.RabbitMq.Constants;
using RabbitMQ.Client;
using System;

namespace Sellerix.MB.RabbitMq.Producer;

public class RabbitMqProducer<TValue> : RabbitMqClientBase, IRabbitMqProducer<TValue>
    where TValue : class
{
    private readonly ILogger<RabbitMqProducer<TValue>> _logger;
    private readonly IRabbitMqSerialization<TValue> _serializer;
    protected virtual string AppId { get; set; } = default!;

    /// <summary>
    /// The name of the exchange the producer is going to send the event over.
    /// </summary>
    public override string ExchangeName { get; set; } = default!;


    /// <summary>
    /// The name of the routing key the producer is going to send the event over
    /// </summary>
    public override string RoutingKeyName { get; set; } = default!;

    protected override string ExchangeType { get; set; } = default!;

    public RabbitMqProducer(ConnectionFactory connectionFactory, IRabbitMqSerialization<TValue> serializer,
        ILogger<RabbitMqClientBase> logger, ILogger<RabbitMqProducer<TValue>> producerBaseLogger) : base(connectionFactory, logger)
    {
        _serializer = serializer;
        _logger = producerBaseLogger;
    }

    /// <summary>
    /// Publish an event synchronously to the exchange
    /// </summary>
    /// <param name="event">event to publish</param>
    public virtual void Publish(TValue @event)
    {
        try
        {
            ConnectToRabbitMq();

            // A publish on a closed channel ends here as an exception, which is logged and
            // rethrown to the caller.
            if (Channel is null || Channel.IsClosed) throw ChannelException;

            var eventSerialized = _serializer.Serialize(@event);

            var properties = Channel.CreateBasicProperties();
            properties.AppId = AppId;
            // The content-type is a MIME Content type that is supposed to describe the MIME type of the Application Message Body. [https://docs.oasis-open.org/amqp/core/v1.0/amqp-core-messaging-v1.0.html#type-properties] but it is not actually used by the Broker.
            properties.ContentType = "application/json";
            // Non-persistent messages are not written to disk and can be lost if the broker
            // restarts.
            properties.DeliveryMode = 1; // Non-persistent (1) or persistent (2).
            // Precision is whole seconds since the Unix epoch.
            properties.Timestamp = new AmqpTimestamp(DateTimeOffset.UtcNow.ToUnixTimeSeconds());

            // The exchange must already exist on the broker, because this method does not declare
            // it.
            Channel.BasicPublish(exchange: ExchangeName, routingKey: RoutingKeyName, basicProperties: properties, body: eventSerialized);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error while publishing");
            throw;
        }
    }
}
