namespace Agent.Core;

/// <summary>Protects data at rest.</summary>
public interface IProtector
{
    /// <summary>
    /// Unprotect must reverse Protect so data read back matches what was written.
    /// </summary>
    byte[] Protect(byte[] data);

    byte[] Unprotect(byte[] data);
}
