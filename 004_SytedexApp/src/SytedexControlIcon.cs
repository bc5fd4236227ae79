namespace Sytedex.App
{
    /// <summary>Icon vocabulary for player controls.</summary>
    public enum SytedexControlIcon
    {
        Mission,
        History,
        Compare,
        Map,
        Arcade,
        Save,
        Back,
        Close,
        Play,
        Help,
        Info,
        Language,
        Expand,
        Collapse,
        Check,
        People
    }
}
