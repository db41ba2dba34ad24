namespace GroupRecipesWithPopups.Net;

// How a received packet's contents are treated.
internal enum ReceiveMode
{
    /// <summary>
    /// Only the names are shown; how each mode is handled is not visible in this file.
    /// </summary>
    Normal,
    Bulk,
    CatchUp,
}
