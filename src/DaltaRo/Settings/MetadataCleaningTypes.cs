namespace DaltaRo.Settings
{
    /// <summary>
    /// Saved as its integer value, so the order of the members must not change.
    /// </summary>
    public enum MetadataCleaningTypes
    {
        FullCleaning,
        PartialCleaning
    }
}
