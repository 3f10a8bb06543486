namespace TheVaultLib
{
    // Progress reports that the data stores hand to their owner Form through Control.Invoke
    public delegate void DelegatePrepProgBar(long maximum);
    public delegate void DelegatePrepProgBarStep(int maximum, int step);
    /// <summary>
    /// The value is the current byte position, measured against the maximum passed to
    /// DelegatePrepProgBar.
    /// </summary>
    public delegate void DelegateSetProgBar(long value);
    public delegate void DelegateHideProgBar();
    public delegate void DelegateIncrementProgBar();
}
