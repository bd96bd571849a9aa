namespace Ixvonor.Launcher;

// PLACEHOLDER: replaced by the real entry writer.
public static partial class ServerList
{
    private static byte[] Update(byte[]? before, string name, string server, byte[] icon) => throw new NotImplementedException();
}
