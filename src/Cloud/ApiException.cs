namespace PhrasePop.Core.Cloud;

public sealed class ApiException : Exception
{
    /// <summary>
    /// Error drives retry and sign-out decisions here; Unauthorized triggers one forced refresh or
    /// ends the session.
    /// </summary>
    public ApiError Error { get; }
    public string? ServerMessage { get; }

    /// <summary>The message is the server's, else the error's name.</summary>
    public ApiException(ApiError error, string? serverMessage, Exception? innerException)
        : base(serverMessage ?? error.ToString(), innerException)
    {
        Error = error;
        ServerMessage = serverMessage;
    }
}
