namespace SOLNOTEC.SDK
{
    /// <summary>
    /// The owner that a caller hands in: the module whose UI the device lists are built for.
    /// </summary>
    public interface ICPLLCOwner
    {
    }
}
