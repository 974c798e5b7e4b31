namespace CommInterfaces
{
    /// <summary>
    /// A protocol that runs on a data link (Mboot, HMI). Nothing is called through it.
    /// </summary>
    public interface IProtocolLayer
    {
    }
}
