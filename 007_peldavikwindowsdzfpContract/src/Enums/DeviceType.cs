namespace peldavik.windows.dzfp.Contract.Enums
{
    /// <summary>
    /// Order matters only if values are stored or compared as numbers. Unknown is last.
    /// </summary>
    public enum DeviceType
    {
        HXTaxcard,
        BWTaxcard,
        Ukey,
        HXKey,
        BWKey,
        Unknown
    }
}
