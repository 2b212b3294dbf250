namespace CyteVo.Licensing
{
    /// <summary>
    /// readonly fixes the array reference only. Its 32 elements can still be written.
    /// </summary>
    internal static class FfPublicKey
    {
        // The 32 byte public key.
        public static readonly byte[] Bytes = new byte[32];
    }
}
