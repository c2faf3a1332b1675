/*
 * Registers the RabbitMQ client services. Settings are read from the RabbitMq configuration
 * section when AddRabbitMq runs, while the ConnectionFactory singleton is built from them only
 * when it is first resolved. MediatR handlers are found by scanning the assembly that contains
 * this code. The producer, consumer and serializer are registered as open generic singletons.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RabbitMQ.Client;
using Sellerix.MB.RabbitMq.Configuration;
using Sellerix.MB.RabbitMq.Consumer;
using Sellerix.MB.RabbitMq.Interfaces;
using Sellerix.MB.RabbitMq.Producer;
using Sellerix.MB.RabbitMq.Serialization;
using System;
using System.Reflection;

namespace Sellerix.MB.RabbitMq;

public static class MBRabbitMqClientDI
{
    public static void AddRabbitMq(
        this IServiceCollection services,
        IConfiguration configuration,
        Action<ConnectionFactory>? connectionOptions = null)
    {
        // A missing section falls back to the property defaults of RabbitMqConfiguration.
        var rabbitMqOptions = configuration.GetSection(RabbitMqConfiguration.SectionKey).Get<RabbitMqConfiguration>() ?? new RabbitMqConfiguration();

        // MediatR Dependency Injection
        services.AddMediatR(serviceConfiguration => {
            serviceConfiguration.RegisterServicesFromAssembly(Assembly.GetExecutingAssembly());
        }).AddSingleton(serviceProvider => {
            
            ConnectionFactory rabbitConnectionFactory;

            // At this point we should have a valid rabbitMqConfiguration
            if (!string.IsNullOrWhiteSpace(rabbitMqOptions.Uri))
            {
                rabbitConnectionFactory = new ConnectionFactory()
                {
                    Uri = new Uri(rabbitMqOptions.Uri)
                };
                
            }
            else
            {
                rabbitConnectionFactory = new ConnectionFactory()
                {
                    HostName = rabbitMqOptions.HostName!,
                    VirtualHost = rabbitMqOptions.VirtualHost!,
                    UserName = rabbitMqOptions.UserName!,
                    Password = rabbitMqOptions.Password!,
                    Port = rabbitMqOptions.Port
                };
            }


            // The consumer uses AsyncEventingBasicConsumer, whose async handlers need the factory
            // to dispatch consumers asynchronously.
            rabbitConnectionFactory.DispatchConsumersAsync = true;
            rabbitConnectionFactory.AutomaticRecoveryEnabled = rabbitMqOptions.AutomaticRecoveryEnabled;

            // The caller's callback runs last, so it can override any setting above, including the
            // async dispatch flag.
            connectionOptions?.Invoke(rabbitConnectionFactory);

            return rabbitConnectionFactory;
        })
        .AddSingleton(typeof(IRabbitMqProducer<>), typeof(RabbitMqProducer<>))
        .AddSingleton(typeof(IRabbitMqConsumer<>), typeof(RabbitMqConsumer<>))
        .AddSingleton(typeof(IRabbitMqSerialization<>), typeof(RabbitMqSerialization<>));
    }
}
