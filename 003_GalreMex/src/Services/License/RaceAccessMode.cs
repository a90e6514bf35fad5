namespace GalreMex.Services.License
{
    /// <summary>プランで予想できるレースの範囲。</summary>
    public enum RaceAccessMode
    {
        /// <summary>予想できない。</summary>
        None,

        /// <summary>無料プランの範囲 (各場の 1R と選定された 1 レース)。</summary>
        FreeLimited,

        /// <summary>全レース。</summary>
        Unlimited,
    }
}
