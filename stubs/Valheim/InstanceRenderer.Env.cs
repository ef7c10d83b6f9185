// Stand-in for Valheim's InstanceRenderer, the Env area's part: whether it leaves out the instances that lie out of the
// game camera's view.
public partial class InstanceRenderer
{
    public bool m_frustumCull;
}
