/*
 * Five ways a document change can end, up to group rollback.
 */
namespace DraraNex.Bridge.V2;

public enum DocOp
{
    Committed,
    Undone,
    Redone,
    RolledBack,
    GroupRolledBack,
}
