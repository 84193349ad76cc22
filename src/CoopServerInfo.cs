using Bolt;

/// <summary>
/// The networked lobby information; Instance is the attached one and is cleared when it detaches.
/// </summary>
public class CoopServerInfo : EntityBehaviour<ICoopServerInfo>
{
    public static CoopServerInfo Instance;

    public override void Attached()
    {
        Instance = this;
    }

    public override void Detached()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }
}
