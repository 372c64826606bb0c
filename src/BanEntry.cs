/*
 * Plain data record holding a Sid, a name and a time value.
 */
namespace HostToolkit;

internal sealed class BanEntry
{
    public string Sid, Name;
    public long Time;
}
