using Bolt;

/// <summary>
/// The prefabs the lobby instantiates. CoopBuildMission and CoopWeatherProxy are blank
/// placeholders: their game logic is not part of this project.
/// </summary>
public static class BoltPrefabs
{
    public static readonly PrefabId CoopServerInfo = new PrefabId("CoopServerInfo", typeof(CoopServerInfoState), typeof(global::CoopServerInfo));
    public static readonly PrefabId CoopBuildMission = new PrefabId("CoopBuildMission");
    public static readonly PrefabId CoopWeatherProxy = new PrefabId("CoopWeatherProxy");
}
