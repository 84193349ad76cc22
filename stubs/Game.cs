// Stand-ins for the rest of the game, which the lobby calls but which is not part of this project:
// plain values, set by the title scene or the save system in the game (here only by tests).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TheForest.Save
{
    /// <summary>The save system; the game level's copy raises OnGameStart once the level is in.</summary>
    public class LoadSave : MonoBehaviour
    {
        public static event Action OnGameStart;

        void Start() => OnGameStart?.Invoke();
    }
}

public static class AnimalSpawnController
{
    public static float lastUpdate;
}

public static class CoopTreeGrid
{
    public static BoltEntity[] Trees = new BoltEntity[0];

    public static void Update(IEnumerable<BoltEntity> sceneObjects) => Trees = sceneObjects.ToArray();
}

public static class LevelSerializer
{
    public static bool IsDeserializing, CanResume;
}

public static class PlayerSpawn
{
    public static bool LoadSavedCharacter;
}

public class TitleScreen
{
    public static GameSetup StartGameSetup = new GameSetup();

    public class GameSetup
    {
        public enum InitType { New, Continue }

        public InitType Type;
    }
}

public static class CoopUtils
{
    /// <summary>Gives the local player a networked entity named after it.</summary>
    public static void AttachLocalPlayer(string name) => BoltNetwork.Instantiate(new Bolt.PrefabId(name));
}

public interface IFireState : Bolt.IState { }
public interface IBuildingState : Bolt.IState { }
public interface IConstructionState : Bolt.IState { }
