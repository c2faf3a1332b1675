/*
 * Starts a broker listener when the host runs the service and releases it when the service is
 * disposed. Subclasses supply the queue, binding key and exchange, which are read once at start
 * and passed together to the consumer.
 */
using Sellerix.MB.RabbitMq.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MB.RabbitMq.Client.Services
{
    public abstract class BaseConsumerService<TValue> : BackgroundService where TValue : class
    {
        private readonly ILogger<BaseConsumerService<TValue>> _logConsumerLogger;
        private readonly IRabbitMqConsumer<TValue> _consumer;
        private bool _disposed;

        protected abstract string QueueName { get; set; }
        protected abstract string BindingKey { get; set; }
        protected abstract string ExchangeName { get; set; }

        protected BaseConsumerService(IRabbitMqConsumer<TValue> consumer,
            ILogger<BaseConsumerService<TValue>> logConsumerLogger)
        {
            _consumer = consumer;
            _logConsumerLogger = logConsumerLogger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken = default)
        {
            try
            {
                _consumer.Consume(QueueName, BindingKey, ExchangeName, stoppingToken);
            }
            catch (Exception e)
            {
                // A startup failure is logged rather than rethrown, so the host keeps running; the
                // message's three placeholders receive 500, the queue name and the exception.
                _logConsumerLogger.LogError("{0} ConsumeFailedOnQueue - {1}, {2}", 500, QueueName, e);
            }

            await Task.CompletedTask;
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A repeat call returns at once, so the consumer and the base service are released
            // only once.
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                if (_consumer != null)
                {
                    _consumer.Dispose();
                    base.Dispose();
                }
            }

            _disposed = true;
        }

        /// <summary>
        /// The finalizer passes false, so it only marks the object disposed and touches no managed
        /// objects.
        /// </summary>
        ~BaseConsumerService()
        {
            Dispose(false);
        }
    }
}
