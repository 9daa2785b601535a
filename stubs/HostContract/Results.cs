// Stand-in for the payment host's contract (SYRENO.Primitives.Results): the result type its
// factories return. Written from the plug-in's callers only; not the host's code.
namespace SYRENO.Primitives.Results;

/// <summary>A value, or the reason there is none.</summary>
public sealed class Result<T>
{
    private readonly T _value;

    private Result(T value, string? error)
    {
        _value = value;
        Error = error;
    }

    public bool IsSuccess => Error is null;

    public bool IsFailure => !IsSuccess;

    public string? Error { get; }

    /// <summary>The value; reading it from a failure throws.</summary>
    public T Value => IsSuccess ? _value : throw new InvalidOperationException(Error);

    public static Result<T> Success(T value) => new(value, null);

    public static Result<T> Failure(string error) => new(default!, error);
}
