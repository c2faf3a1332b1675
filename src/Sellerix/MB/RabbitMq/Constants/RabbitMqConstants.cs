/*
 * Fixed string values for the app id, the exchange name, the routing-key prefix and the four AMQP
 * exchange type names, used by producers and consumer services.
 */
namespace Sellerix.MB.RabbitMq.Constants;

public static class RabbitMqConstants
{
    public static string VirtualHost => "Deafult_Host";
    public static string AppId => "Default.AppId";
    public static string ExchangeName => "Default.Exchange";
    public static string ExchangeTypeDirect => "direct";
    public static string ExchangeTypeFanout => "fanout";
    public static string ExchangeTypeTopic => "topic";
    public static string ExchangeTypeHead => "headers";
}
