namespace ALIVE.Core.Abstractions;

/// <summary>The time now, in UTC; <see cref="SystemClock"/> reads the wall clock.</summary>
public interface IClock
{
    DateTime UtcNow { get; }
}
