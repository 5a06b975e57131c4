namespace DalteNor.Launcher;

// A character the guest is bringing: who they are, their dump, and the client's view of their own
// account.
internal sealed class CoopCharacter
{
    public string Name { get; init; }
    public byte[] Dump { get; init; }
    public byte[] Account { get; init; }
}
