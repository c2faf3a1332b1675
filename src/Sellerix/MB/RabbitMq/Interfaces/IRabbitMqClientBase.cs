namespace Sellerix.MB.RabbitMq.Interfaces;

/// <summary>
/// Queue and exchange settings are read only when a channel is opened, so changes made later take
/// effect on the next reconnect.
/// </summary>
public interface IRabbitMqClientBase
{
    /// <summary>
    /// Exchange will be declared as durable.
    /// Default value is true.
    /// </summary>
    bool ExchangeDurable { get; set; }
    
    /// <summary>
    /// Exchange will be declared as auto deleted.
    /// Default value is false.
    /// </summary>
    bool ExchangeAutoDelete { get; set; }
    
    /// <summary>
    /// Queue will be declared as durable.
    /// Default value is true.
    /// </summary>
    bool QueueDurable { get; set; }
    
    
    /// <summary>
    /// Queue will be declared as exclusive.
    /// Default value is false.
    /// </summary>
    bool QueueExclusive { get; set; }
    
    /// <summary>
    /// Queue will be declared as auto deleted.
    /// Default value is false.
    /// </summary>
    bool QueueAutoDelete { get; set; }
    
    /// <summary>
    /// Whether to recreate queue when declaration of queue is interrupted by an inequivalent queue.
    /// Default value is false.
    /// </summary>
    bool RecreateQueueWhenDeclareInterrupted { get; set; }
}
