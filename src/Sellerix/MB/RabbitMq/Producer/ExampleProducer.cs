using MediatR;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using Sellerix.MB.RabbitMq.Base;
using Sellerix.MB.RabbitMq.Constants;
using Sellerix.MB.RabbitMq.Interfaces;
using Sellerix.MB.RabbitMq.Messages;

namespace Sellerix.MB.RabbitMq.Producer;

public class ExampleProducer : RabbitMqProducer<ExampleMessage>
{
    public ExampleProducer(ConnectionFactory connectionFactory, IRabbitMqSerialization<ExampleMessage> serializer, ILogger<RabbitMqClientBase> logger, ILogger<RabbitMqProducer<ExampleMessage>> producerBaseLogger) : base(connectionFactory, serializer, logger, producerBaseLogger)
    {
    }

    /// <summary>
    /// The name of the exchange the producer is sending the event over.
    /// </summary>
    public override string ExchangeName => RabbitMqConstants.ExchangeName;

    /// <summary>
    /// The name of the routing key the producer is sending the event over
    /// </summary>
    public override string RoutingKeyName => $"{RabbitMqConstants.VirtualHost}.key";

    protected override string AppId => RabbitMqConstants.AppId;
    /// <summary>
    /// A direct exchange delivers only to queues bound with exactly this routing key.
    /// </summary>
    protected override string ExchangeType => RabbitMqConstants.ExchangeTypeDirect;
}
