// Stand-in for the outside library Robotico.Result, which no registry serves here.
// It holds only the members that PelraNor calls: a success-or-error value without and with a payload.
using System.Diagnostics.CodeAnalysis;
using Robotico.Result.Errors;

namespace Robotico.Result;

/// <summary>The outcome of an operation that yields no value: success, or an <see cref="IError"/>.</summary>
public readonly struct Result
{
    private readonly IError? _error;

    private Result(IError? error) => _error = error;

    /// <summary>A successful outcome.</summary>
    public static Result Success() => default;

    /// <summary>A failed outcome carrying <paramref name="error"/>.</summary>
    public static Result Error(IError error) => new(error ?? throw new ArgumentNullException(nameof(error)));

    /// <summary>A successful outcome carrying <paramref name="value"/>.</summary>
    public static Result<T> Success<T>(T value) => Result<T>.Success(value);

    /// <summary>A failed outcome of type <typeparamref name="T"/> carrying <paramref name="error"/>.</summary>
    public static Result<T> Error<T>(IError error) => Result<T>.Error(error);

    /// <summary>True when the operation succeeded.</summary>
    public bool IsSuccess() => _error is null;

    /// <summary>True when the operation failed; <paramref name="error"/> then holds why.</summary>
    public bool IsError([NotNullWhen(true)] out IError? error)
    {
        error = _error;
        return error is not null;
    }
}

/// <summary>The outcome of an operation that yields a <typeparamref name="T"/>: the value, or an <see cref="IError"/>.</summary>
public readonly struct Result<T>
{
    private readonly T? _value;
    private readonly IError? _error;

    private Result(T? value, IError? error)
    {
        _value = value;
        _error = error;
    }

    /// <summary>A successful outcome carrying <paramref name="value"/>.</summary>
    public static Result<T> Success(T value) => new(value, null);

    /// <summary>A failed outcome carrying <paramref name="error"/>.</summary>
    public static Result<T> Error(IError error) => new(default, error ?? throw new ArgumentNullException(nameof(error)));

    /// <summary>True when the operation succeeded.</summary>
    public bool IsSuccess() => _error is null;

    /// <summary>True when the operation succeeded; <paramref name="value"/> then holds its value, otherwise <paramref name="error"/> holds why.</summary>
    public bool IsSuccess([MaybeNullWhen(false)] out T value, [NotNullWhen(false)] out IError? error)
    {
        value = _value;
        error = _error;
        return error is null;
    }
}
