namespace DraraRix.Desktop.Support;

public static class AlsoExtension
{
    /// <summary>Runs <paramref name="setup"/> on the value and hands the value on, so an element can be set up inside an expression.</summary>
    public static T Also<T>(this T value, Action<T> setup)
    {
        setup(value);
        return value;
    }
}
