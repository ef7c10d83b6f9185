// Stand-in for Valheim's ZRoutedRpc, the Far area's part: a routed call that arrives from another peer of the session
// (in the game over that peer's connection; here the host plays that peer). It is handled as a call to this peer is:
// by the handler registered under its name, with the sender's peer id; a package argument as a copy.
public partial class ZRoutedRpc
{
    public void HandleRoutedRPC(long senderPeerID, string methodName, params object[] parameters)
    {
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out System.Action<long, object[]> handler)) return;
        var args = new object[parameters.Length];
        for (int i = 0; i < args.Length; i++)
            args[i] = parameters[i] is ZPackage pkg ? new ZPackage(pkg.GetArray()) : parameters[i];
        handler(senderPeerID, args);
    }
}
