/*
 * Handles ExampleMessage requests dispatched through MediatR by logging the message text and
 * completing at once.
 */
using Sellerix.MB.RabbitMq.Messages;
using MediatR;
using Microsoft.Extensions.Logging;

namespace MB.RabbitMq.Client.Consumer.Handlers;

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

        // No asynchronous work is done, so a completed task is returned.
        return Task.CompletedTask;
    }
}
