// Stand-in for Valheim's ZRoutedRpc: remote calls by name between the peers of a session. Every peer of the
// stand-in lives in this process, so a call, to one peer or to everybody, is delivered at once to the handler
// registered under its name, with the caller's peer id; a package argument is handed on as a copy, as it would
// arrive over the network. On a client, the server is played here too: a call to it is answered as the server, and
// the server's answer to the client as the client (ZNet.AnswerAs).
using System;
using System.Collections.Generic;

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance { get; private set; }

    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    public ZRoutedRpc() { instance = this; }

    public void Register<T>(string name, Action<long, T> f) { Add(name, (sender, p) => f(sender, (T)p[0])); }

    public void Register<T, U>(string name, Action<long, T, U> f) { Add(name, (sender, p) => f(sender, (T)p[0], (U)p[1])); }

    private void Add(string name, Action<long, object[]> handler) { m_functions[name.GetStableHashCode()] = handler; }

    /// <summary>A call to the server (in this process, like every peer).</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(Everybody, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZNet.instance.AnswerAs(targetPeerID, () => HandleRoutedRPC(ZDOMan.GetSessionID(), methodName, parameters));
    }
}
