namespace WorldEventAnimControl;

/// <summary>
/// TwinSync's replicated state, one StateReplicator slot. Per room (0/1): R = room state
/// (2 ready for the sync command, 4 done), Lit = the lit helper terminal (-1 none), Used = the
/// helpers used, ScanN = the next scan. Seq moves with every event, Last/LastRoom name it.
/// </summary>
public struct TwinSyncState
{
    public byte Phase;      // 0 idle, 1 running, 2 done
    public byte Round;      // successful syncs
    public byte Attempt;    // failures, capped at 250
    public byte Waiting;    // room + 1 that entered the command first, 0 none
    public float Window;    // seconds the other room has, 0 while the other helper is not lit
    public byte R0, R1;
    public sbyte Lit0, Lit1;
    public byte Used0, Used1;
    public byte ScanN0, ScanN1;
    public byte Last, LastRoom;
    public ushort Seq;
}
