/*
 * Builds the reply frames for requests the gateway sends us: a success frame with a payload, or an
 * error frame holding a TillError. Both echo the incoming request id and fix ok to true or false.
 * The factory methods give the standard errors. Internal and Stopping mark themselves retryable,
 * while Unsupported leaves Retryable null so the field is omitted.
 */
using System;

namespace Velnoren.Iiko.Core.Protocol;

// Ошибка обработки входящего запроса: код, сообщение и категория.
internal sealed class TillError
{
    public TillError(string code, string message, string kind, bool? retryable = null)
    {
        Code = code;
        Message = message;
        Kind = kind;
        Retryable = retryable;
    }

    // null — поле не шлётся.
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public bool? Retryable { get; }

    public string Code { get; }
    public string Message { get; }
    // Категория ошибки.
    public string Kind { get; }

    // Доп-поля по контракту эндпоинта; null — поле не шлётся.
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public object? Details { get; set; }

    public static TillError Unsupported(string what) => new("unsupported", $"{what} пока не поддерживается", "unsupported");

    /// <summary>
    /// The message joins the exception type name and its message; for example, an
    /// InvalidOperationException with message "x" gives "InvalidOperationException: x".
    /// </summary>
    public static TillError Internal(Exception e) => new("internal", $"{e.GetType().Name}: {e.Message}", "internal", retryable: true);

    // Плагин перезапускается — запрос НЕ выполнялся, можно повторить позже.
    public static TillError Stopping() => new("core_stopping", "Плагин перезапускается — запрос не выполнялся", "transient", retryable: true);
}

// Ответ на входящий запрос: успех.
internal sealed class ResponseOk
{
    public ResponseOk(Guid id, object payload)
    {
        Id = id;
        Payload = payload;
    }

    public string Type => "response";
    public Guid Id { get; }
    /// <summary>
    /// Ok is computed, so a success frame always serializes ok as true and has no error field.
    /// </summary>
    public bool Ok => true;
    public object Payload { get; }
}

// Ответ на входящий запрос: ошибка.
internal sealed class ResponseError
{
    public ResponseError(Guid id, TillError error)
    {
        Id = id;
        Error = error;
    }

    public string Type => "response";
    public Guid Id { get; }
    public bool Ok => false;
    public TillError Error { get; }
}

// Кадр ping/pong.
internal sealed class Ping
{
    public Ping(string type) { Type = type; }

    public string Type { get; }
}
