/*
 * Represents the outcome of an operation as a value rather than a thrown exception. Result<T, E>
 * holds either a value or an error, and VoidResult<E> holds only an optional error, each kept in
 * Option fields. The Operation and Safely helpers run a delegate inside try/catch so that a thrown
 * exception becomes an Err. ThrowIfFailed turns a stored error back into a throw.
 */
namespace Oblera.Monad;

public static class Result
{
    /// <summary>
    /// Runs the delegate once and wraps its return value in Ok; any exception it throws comes back
    /// as Err. For example, a parse that throws FormatException yields an Err holding that
    /// FormatException.
    /// </summary>
    public static Result<T, System.Exception> Operation<T>(System.Func<T> operation)
    {
        try
        {
            return Result<T, System.Exception>.Ok(operation());
        }
        catch (System.Exception ex)
        {
            return Result<T, System.Exception>.Err(ex);
        }
    }
}

public readonly struct VoidResult<E>
    where E : System.Exception
{
    private readonly Option<E> error;

    /// Construct an instance that has no error
    public static VoidResult<E> Ok()
        => new();
    
    /// Construct an instance that has no error
    public static VoidResult<E> Success
        => Ok();

    /// Construct an instance that has an error
    public static VoidResult<E> Err(E error)
        => new(error);

    /// Construct an instance that has an error
    public static VoidResult<E> Err<TOther>(VoidResult<E> other)
        => Err(other.err());
    
    public VoidResult()
    {
        error = Option<E>.None();
    }

    public VoidResult(E error) {
        this.error = Option<E>.Some(error);
    }

    public bool isOk()
    {
        return error.IsNone();
    }

    public bool isErr()
    {
        return error.IsSome();
    }

    public E err()
    {
        return error.unwrap();
    }

    /// <summary>
    /// The delegate already returns a VoidResult, so an error it reports passes through unchanged,
    /// while an exception it throws becomes Err. Either way, the caller checks one shape.
    /// </summary>
    public static VoidResult<System.Exception> Safely(System.Func<VoidResult<System.Exception>> operation)
    {
        try
        {
            return operation();
        }
        catch (System.Exception ex)
        {
            return VoidResult<System.Exception>.Err(ex);
        }
    }

    /// <summary>
    /// Does nothing on success. On error, it throws the stored exception, or a generic exception
    /// saying Unknown error when the stored value is null.
    /// </summary>
    public void ThrowIfFailed() {
        if (isErr()) {
            var e = error.unwrap();
            if (e is null) {
                throw new System.Exception("Unknown error");
            } else {
                throw e;
            }
        }
    }
}

public readonly struct Result<T, E>
{
    // Exactly one of the following is None.
    private readonly Option<T> result;
    private readonly Option<E> error;

    // Construct an instance that has an error
    public static Result<T, E> Err(E error)
        => new(error);
    
    // Construct an instance that has an error
    public static Result<T, E> Err<TOther>(Result<TOther, E> other)
        => Err(other.err());

    // Construct an instance that has no error
    public static Result<T, E> Ok(T result)
        => new(result);

    private Result(T result) {
        this.result = Option<T>.Some(result);
        error = Option<E>.None();
    }

    private Result(E error) {
        result = Option<T>.None();
        this.error = Option<E>.Some(error);
    }

    public bool isOk()
    {
        return result.IsSome();
    }

    public bool isErr()
    {
        return error.IsSome();
    }

    public T unwrap()
    {
        return result.unwrap();
    }

    public T Unwrap()
        => unwrap();

    public E err()
    {
        return error.unwrap();
    }

    public E Error => err();
    
    /// <summary>
    /// Try-style accessor: on Ok it puts the value in the out parameter and returns true. On Err it
    /// sets the out parameter to T's default, such as 0 for int, and returns false.
    /// </summary>
    public bool Test(out T value)
    {
        if (isOk())
        {
            value = unwrap();
            return true;
        }

        value = default;
        return false;
    }

    public static Result<T, System.Exception> Safely(System.Func<Result<T, System.Exception>> operation)
    {
        try
        {
            return operation();
        }
        catch (System.Exception ex)
        {
            return Result<T, System.Exception>.Err(ex);
        }
    }

    /// <summary>
    /// Rebuilds the result on the same side as Result&lt;object, E&gt;. An Ok holding 5 in a
    /// Result&lt;int, E&gt; becomes an Ok holding a boxed 5, and an Err keeps its error.
    /// </summary>
    public static implicit operator Result<object, E>(Result<T, E> result)
    {
        return result.isOk()
            ? Result<object, E>.Ok(result.unwrap())
            : Result<object, E>.Err(result.err());
    }
}
