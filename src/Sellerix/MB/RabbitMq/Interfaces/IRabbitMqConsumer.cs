/*
 * Typed consumer contract that adds acknowledgement and prefetch options to the shared exchange
 * and queue settings, can be disposed, and consumes from a given queue, binding key and exchange.
 */
using System;
using System.Threading;

namespace Sellerix.MB.RabbitMq.Interfaces;

public interface IRabbitMqConsumer<TValue> : IRabbitMqClientBase, IDisposable
    where TValue : class
{
    bool AutoAck { get; set; }
    
    uint PrefetchSize { get; set; }
    
    ushort PrefetchCount { get; set; }
    
    bool PrefetchGlobal { get; set; }

    void Consume(
            string queueName,
            string bindingKey,
            string exchangeName,
            CancellationToken stoppingToken = default(CancellationToken));
}
