/*
 * Holds an error's source, destination and message. Properties left unset stay null even though
 * their types are non-nullable.
 */
namespace Zenlatro.Portal.AzureFunctions.Core;

public class Error
{
    public Error()
    {
        
    }
    public Error(string source, string destination, string message)
    {
        Source = source;
        Destination = destination;
        Message = message;
    }

    public string Source { get; set; } = null!;

    public string Destination { get; set; } = null!;

    public string Message { get; set; } = null!;
}
