/*
 * Data record whose Valid check treats an Expiry of -1 or 0 as never expiring, otherwise requiring
 * Expiry after now.
 */
namespace HostToolkit;

internal sealed class Grant
{
    public string Sid, Name;
    public long Expiry;
    public int Level = 1;
    public bool Valid(long now) => Expiry == -1 || Expiry == 0 || Expiry > now;
}
