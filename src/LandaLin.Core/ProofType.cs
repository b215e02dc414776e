namespace LandaLin.Core
{
    /// <summary>
    /// The kind of proof asked for; the clients send its number (proofType), which the renderer reads.
    /// </summary>
    public enum ProofType
    {
    }
}
