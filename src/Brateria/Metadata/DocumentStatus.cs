namespace Brateria.Metadata
{
    /// <summary>
    /// Stored as an integer in DocumentFiles.Status; 0 is a row that has not been processed yet.
    /// </summary>
    public enum DocumentStatus
    {
        Complete = 1,
        Error = 2
    }
}
