/*
 * An outgoing request frame whose fresh id lets the channel match the gateway's response, plus the
 * exception that carries the gateway's error code when it refuses.
 */
using System;

namespace Velnoren.Iiko.Core.Protocol;

// Исходящий запрос.
internal sealed class OutboundRequest
{
    public OutboundRequest(string name, object payload)
    {
        Id = Guid.NewGuid();
        Name = name;
        Payload = payload;
    }

    public string Type => "request";
    public Guid Id { get; }
    public string Name { get; }
    public object Payload { get; }
}

// Отказ шлюза на наш исходящий запрос с кодом ошибки (forbidden / not_found / conflict …).
internal sealed class GatewayRequestException : Exception
{
    public GatewayRequestException(string code, string message) : base(message) { Code = code; }

    public string Code { get; }
}
