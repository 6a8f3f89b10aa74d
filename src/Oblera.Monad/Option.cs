namespace Oblera.Monad;

public readonly struct Option<T>
{
    private readonly T value;
    private readonly bool isSome;

    public static Option<T> Some(T value)
        => new(value);

    public static Option<T> None()
        => new();

    private Option(T value)
    {
        this.value = value;
        isSome = true;
    }

    public bool IsSome()
    {
        return isSome;
    }

    public bool IsNone()
    {
        return !isSome;
    }

    public T unwrap()
    {
        if (!isSome)
        {
            throw new System.InvalidOperationException("Called unwrap on a None option");
        }
        return value;
    }
}
