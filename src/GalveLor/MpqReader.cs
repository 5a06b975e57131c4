namespace GalveLor;

internal sealed class MpqReader : IDisposable
{
    public MpqReader(string path) => throw new NotImplementedException();
    public byte[]? Read(string name) => throw new NotImplementedException();
    public void Dispose() { }
}
