/*
 * Reply envelopes: a correlation id, message and result code, with generic subclasses adding a
 * typed Data or Payload.
 */
namespace Platform.Hubs.Models;

public class ResponseMessage
{
    public Guid CorrelationId { get; set; }

    public string? Message { get; set; }

    public string? Code { get; set; }

    public static string ShallReregister = "There is no connection of the plugin!";
}

public class ResponseData<T> : ResponseMessage
{
    public T? Data { get; set; }
}

public class ResponsePayload<T> : ResponseMessage
{
    public T? Payload { get; set; }
}
