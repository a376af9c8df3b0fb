/*
 * One planned transfer: source and target paths, a folder flag, and whether nothing needs doing.
 */
namespace WatchLock;

public sealed record TransferPlan(
    string Source,
    string Destination,
    bool Directory,
    bool NoOp);
