namespace GroupRecipesWithPopups.Net;

// How a received packet's contents are treated.
internal enum ReceiveMode
{
    Normal,
    Bulk,
    CatchUp,
}
