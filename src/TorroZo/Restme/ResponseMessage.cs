namespace TorroZo.Restme;

/// <summary>
/// The outcome of a call: its data, a message, success, and a code
/// </summary>
public class ResponseMessage
{
    public ResponseMessage(string data, string message, bool success, string code)
    {
        Data = data;
        Message = message;
        Success = success;
        Code = code;
    }

    public string Data { get; set; }

    public string Message { get; set; }

    public bool Success { get; set; }

    public string Code { get; set; }
}
