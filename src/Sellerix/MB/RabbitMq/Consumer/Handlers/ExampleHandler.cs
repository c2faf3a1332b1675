/*
 * Sample MediatR handler for ExampleMessage that logs the message text at information level and
 * returns an already completed task, doing no other work.
 */
using Sellerix.MB.RabbitMq.Messages;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Sellerix.MB.RabbitMq.Consumer.Handlers;

public class ExampleHandler : IRequestHandler<ExampleMessage>
{
    private readonly ILogger<ExampleHandler> _logger;

    public ExampleHandler(ILogger<ExampleHandler> logger)
    {
        _logger = logger;
    }
    public Task Handle(ExampleMessage request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("---- Received message: {Message} ----", request.Message);
        return Task.CompletedTask;
    }
}
