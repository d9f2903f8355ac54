namespace DalvaRia.Services;

/// <summary>
/// The user schema's database server could not be reached.
/// </summary>
public sealed class SYSAFEN_DbConnectionFailedException : Exception
{
    public SYSAFEN_DbConnectionFailedException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
