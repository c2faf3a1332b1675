using System.Collections.Concurrent;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using Sellerix.MB.RabbitMq.Base;
using Sellerix.MB.RabbitMq.Interfaces;
using Sellerix.MB.RabbitMq.Producer;
using Xunit;

namespace Sellerix.MB.RabbitMq.Tests;

/// <summary>
/// Keeps every log line, with its exception's message, so tests can read what the library logged.
/// </summary>
public sealed class LogSink : ILoggerProvider, ILogger
{
    public readonly ConcurrentQueue<string> Lines = new();
    public ILogger CreateLogger(string categoryName) => this;
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => Lines.Enqueue($"{logLevel}: {formatter(state, exception)} {exception?.Message}");
    public void Dispose() { }
    public bool Has(string text) => Lines.Any(line => line.Contains(text));
}

public class Note : INotification { public string Text { get; set; } = ""; }
public class Ask : IRequest { public string Text { get; set; } = ""; public bool Fail { get; set; } }
public class Hits : ConcurrentQueue<string> { }

public class NoteFirstHandler(Hits hits) : INotificationHandler<Note>
{
    public Task Handle(Note notification, CancellationToken cancellationToken) { hits.Enqueue("first " + notification.Text); return Task.CompletedTask; }
}

public class NoteSecondHandler(Hits hits) : INotificationHandler<Note>
{
    public Task Handle(Note notification, CancellationToken cancellationToken) { hits.Enqueue("second " + notification.Text); return Task.CompletedTask; }
}

public class AskHandler(Hits hits) : IRequestHandler<Ask>
{
    public Task Handle(Ask request, CancellationToken cancellationToken)
    {
        if (request.Fail) throw new InvalidOperationException("handler failed");
        hits.Enqueue("ask " + request.Text);
        return Task.CompletedTask;
    }
}

/// <summary>
/// A producer of any exchange type, which declares and binds a queue, exchange and routing key of one name.
/// </summary>
public class TypedProducer<T>(ConnectionFactory connectionFactory, IRabbitMqSerialization<T> serializer, ILogger<RabbitMqClientBase> logger, ILogger<RabbitMqProducer<T>> producerBaseLogger, string exchangeType)
    : RabbitMqProducer<T>(connectionFactory, serializer, logger, producerBaseLogger) where T : class
{
    protected override string ExchangeType => exchangeType;
}

public static class Broker
{
    public static ServiceProvider Provider(LogSink sink, Dictionary<string, string?>? settings = null, Action<ConnectionFactory>? connectionOptions = null)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(settings ?? new() { ["RabbitMq:Port"] = "5672" })
            .Build();
        var services = new ServiceCollection()
            .AddLogging(logging => logging.AddProvider(sink))
            .AddSingleton<Hits>()
            .AddTransient<INotificationHandler<Note>, NoteFirstHandler>()
            .AddTransient<INotificationHandler<Note>, NoteSecondHandler>()
            .AddTransient<IRequestHandler<Ask>, AskHandler>();
        services.AddRabbitMq(configuration, connectionOptions);
        return services.BuildServiceProvider();
    }

    public static string NewName() => "test." + Guid.NewGuid();

    public static TypedProducer<T> Producer<T>(IServiceProvider provider, string name, string exchangeType) where T : class
    {
        var producer = ActivatorUtilities.CreateInstance<TypedProducer<T>>(provider, exchangeType);
        producer.QueueName = producer.ExchangeName = producer.RoutingKeyName = name;
        return producer;
    }

    /// <summary>
    /// The queue's ready messages and consumers, read on a connection of the test's own.
    /// </summary>
    public static (uint Messages, uint Consumers) Queue(IServiceProvider provider, string name)
    {
        using var connection = provider.GetRequiredService<ConnectionFactory>().CreateConnection();
        using var channel = connection.CreateModel();
        var queue = channel.QueueDeclarePassive(name);
        return (queue.MessageCount, queue.ConsumerCount);
    }

    public static async Task Until(Func<bool> condition, string what)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition(), "Timed out waiting for: " + what);
    }
}
