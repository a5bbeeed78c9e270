/// <summary>
/// Holds one process-wide Hashtable, Items, reachable from any code in this assembly.
/// </summary>
class SharedState
{
    internal static System.Collections.Hashtable Items;
}
