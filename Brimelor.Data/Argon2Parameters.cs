namespace Brimelor.Data;

/// <summary>
/// The cost of the <c>Argon2id</c> key derivation behind the account passwords.
/// </summary>
/// <remarks>
/// Raising any one of the numbers raises the cost a stolen database file can
/// be attacked at. Every value is validated, and raw values can be checked
/// against the same range with <see cref="IsValid"/>.
/// </remarks>
public sealed record Argon2Parameters
{
    /// <summary>Gets the shipped default.</summary>
    /// <remarks>
    /// 64 MiB, 3 passes, 2 lanes.
    /// </remarks>
    public static Argon2Parameters Default { get; } = new(65536, 3, 2);

    /// <summary>
    /// Shared by the constructor and IsValid, so a new record and a stored envelope accept the same
    /// range. IsValid takes long, so an envelope value beyond int range is rejected instead of
    /// wrapping into range.
    /// </summary>
    internal const int MinMemoryKiB = 8192;
    internal const int MinIterations = 1;
    internal const int MinParallelism = 1;
    internal const int MaxMemoryKiB = 1048576;   // 1 GiB
    internal const int MaxIterations = 64;
    internal const int MaxParallelism = 64;

    /// <summary>Initializes a record of <see cref="Argon2Parameters"/>.</summary>
    public Argon2Parameters(int MemoryKiB, int Iterations, int Parallelism)
    {
        // Every bound is checked before any property is set, so no record can hold an out-of-range
        // value. The default of 65536, 3 and 2 sits inside every range.
        ArgumentOutOfRangeException.ThrowIfLessThan(MemoryKiB, MinMemoryKiB);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(MemoryKiB, MaxMemoryKiB);
        ArgumentOutOfRangeException.ThrowIfLessThan(Iterations, MinIterations);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(Iterations, MaxIterations);
        ArgumentOutOfRangeException.ThrowIfLessThan(Parallelism, MinParallelism);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(Parallelism, MaxParallelism);
        this.MemoryKiB = MemoryKiB;
        this.Iterations = Iterations;
        this.Parallelism = Parallelism;
    }

    /// <summary>Gets the memory cost, in KiB.</summary>
    public int MemoryKiB { get; }

    /// <summary>Gets the number of passes over that memory.</summary>
    public int Iterations { get; }

    /// <summary>Gets the number of independent lanes.</summary>
    public int Parallelism { get; }

    /// <summary>Whether raw envelope values are inside the validated range.</summary>
    internal static bool IsValid(long memoryKiB, long iterations, long parallelism) =>
        memoryKiB >= MinMemoryKiB && memoryKiB <= MaxMemoryKiB &&
        iterations >= MinIterations && iterations <= MaxIterations &&
        parallelism >= MinParallelism && parallelism <= MaxParallelism;
}
