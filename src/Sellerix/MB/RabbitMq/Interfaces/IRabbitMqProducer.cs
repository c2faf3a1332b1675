/*
 * Typed publisher contract that shares the client base's exchange and queue settings.
 */
namespace Sellerix.MB.RabbitMq.Interfaces;

public interface IRabbitMqProducer<in TValue> : IRabbitMqClientBase 
    where TValue : class
{
    void Publish(TValue @event);
}
