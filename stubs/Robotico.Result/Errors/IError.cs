// Stand-in for the outside library Robotico.Result, which no registry serves here: its error contract.
namespace Robotico.Result.Errors;

/// <summary>Why an operation failed: a stable code and a readable message.</summary>
public interface IError
{
    /// <summary>A stable, machine-readable error code.</summary>
    string Code { get; }

    /// <summary>A human-readable description of the failure.</summary>
    string Message { get; }
}
