using Oblera.Monad;

namespace Oblera.Tests;

public class MonadTests
{
    [Fact]
    public void SafelyWrapsThrownExceptionsAndPassesReturnedErrors()
    {
        var thrown = new InvalidOperationException("boom");
        // Safely returns the thrown exception itself, unwrapped.
        Assert.Same(thrown, Result<int, Exception>.Safely(() => throw thrown).err());
        var returned = new Exception("returned");
        // A returned Err passes through unchanged.
        Assert.Same(returned, Result<int, Exception>.Safely(() => Result<int, Exception>.Err(returned)).err());
        Assert.Same(thrown, VoidResult<Exception>.Safely(() => throw thrown).err());
        Assert.True(VoidResult<Exception>.Safely(() => VoidResult<Exception>.Ok()).isOk());
    }

    [Fact]
    public void OperationTurnsThrowsIntoErrAndNullIntoOk()
    {
        Assert.True(Result.Operation<string>(() => throw new Exception()).isErr());
        // A null return still counts as Ok.
        var ok = Result.Operation<string>(() => null);
        Assert.True(ok.isOk());
        Assert.Null(ok.unwrap());
    }

    [Fact]
    public void TestGivesValueOnlyOnOk()
    {
        Assert.True(Result<int, Exception>.Ok(5).Test(out var value));
        Assert.Equal(5, value);
        Assert.False(Result<int, Exception>.Err(new Exception()).Test(out value));
        // On Err, Test sets the out value to its default.
        Assert.Equal(0, value);
        // unwrap on Err throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => Result<int, Exception>.Err(new Exception()).unwrap());
    }

    [Fact]
    public void ThrowIfFailedThrowsTheErrorOrAPlainOneForNull()
    {
        VoidResult<Exception>.Ok().ThrowIfFailed();
        Assert.Throws<ArgumentException>(() => VoidResult<Exception>.Err(new ArgumentException()).ThrowIfFailed());
        // Err(null) throws a plain Exception with "Unknown error".
        Assert.Equal("Unknown error", Assert.Throws<Exception>(() => VoidResult<Exception>.Err(null).ThrowIfFailed()).Message);
    }

    [Fact]
    public void ConversionToObjectBoxesValueAndKeepsError()
    {
        // The explicit conversion boxes the Ok value and keeps the same error instance.
        var boxed = (Result<object, Exception>)Result<int, Exception>.Ok(7);
        Assert.Equal(7, boxed.unwrap());
        var error = new Exception();
        Assert.Same(error, ((Result<object, Exception>)Result<int, Exception>.Err(error)).err());
    }
}
