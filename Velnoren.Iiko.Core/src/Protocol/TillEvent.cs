/*
 * An outgoing event frame: each instance gets a fresh id and its creation time, so time spent
 * waiting in the queue doesn't change its at value.
 */
using System;

namespace Velnoren.Iiko.Core.Protocol;

// Исходящее событие: id + at заполняет сам.
internal sealed class TillEvent
{
    public TillEvent(string name, object payload)
    {
        Id = Guid.NewGuid();
        At = Json.Now();
        Name = name;
        Payload = payload;
    }

    public string Type => "event";
    public Guid Id { get; }
    public string At { get; }
    public string Name { get; }
    public object Payload { get; }
}
