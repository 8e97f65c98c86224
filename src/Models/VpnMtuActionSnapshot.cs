namespace AlveRex.Models
{
    /// <summary>
    /// Состояние активной VPN-подстройки (исходное значение + установленное) для возвращаемого отката.
    /// </summary>
    public sealed class VpnMtuActionSnapshot
    {
        /// <summary>
        /// When Captured is false the other fields are only defaults, and there is no original MTU
        /// to restore.
        /// </summary>
        public bool   Captured          { get; init; }
        public string AdapterName       { get; init; } = "";
        public int    OriginalMtu       { get; init; }
        public int    AppliedMtu        { get; init; }
        public string TestTarget        { get; init; } = "";
        public int    DetectedPathMtu   { get; init; }
    }
}
