namespace LanviVan.Core.Procedures;

/// <summary>
/// A procedure could not be saved or deleted. The message is written to be shown as it is.
/// </summary>
public sealed class ProcedureException : Exception
{
    public ProcedureException(string message) : base(message)
    {
    }

    public ProcedureException(string message, Exception inner) : base(message, inner)
    {
    }
}
