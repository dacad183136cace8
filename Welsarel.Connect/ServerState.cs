/*
 * Result of HelloAsync: accepted, blocked, or not reachable.
 */
namespace Welsarel.Connect;

public enum ServerState { Ok, Blocked, Unreachable }
