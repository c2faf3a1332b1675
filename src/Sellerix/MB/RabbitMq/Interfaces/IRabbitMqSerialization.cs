/*
 * Contract for turning values into byte arrays and back again.
 */
namespace Sellerix.MB.RabbitMq.Interfaces;

public interface IRabbitMqSerialization<TValue>
    where TValue : class
{
    byte[] Serialize<T>(T data);
    T Deserialize<T>(byte[] bytes);
}
