/*
 * Configures the consumer service for ExampleMessage on the queue ExampleQueue. Its binding key
 * and exchange are built from the same constants as ExampleProducer's routing key and exchange, so
 * messages from that producer match this binding.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Sellerix.MB.RabbitMq.Constants;
using Sellerix.MB.RabbitMq.Interfaces;
using Sellerix.MB.RabbitMq.Messages;
using Sellerix.MB.RabbitMq.Producer;

namespace Sellerix.MB.RabbitMq.Services;

public class RabbitExampleConsumerService : BaseConsumerService<ExampleMessage>
{
    protected override string QueueName { get; set; } = "ExampleQueue";
    protected override string BindingKey { get; set; } = $"{RabbitMqConstants.VirtualHost}.key";
    protected override string ExchangeName { get; set; } = RabbitMqConstants.ExchangeName;

    public RabbitExampleConsumerService(IRabbitMqConsumer<ExampleMessage> consumer, ILogger<BaseConsumerService<ExampleMessage>> logConsumerLogger)
        : base(consumer, logConsumerLogger)
    {
    }
}
