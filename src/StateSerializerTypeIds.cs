using System;

namespace BoltInternal
{
    /// <summary>
    /// Serializer ids of the entity states that the server attaches in the scene.
    /// </summary>
    public static class StateSerializerTypeIds
    {
        public static readonly Type IFireState = typeof(global::IFireState);
        public static readonly Type IBuildingState = typeof(global::IBuildingState);
        public static readonly Type IConstructionState = typeof(global::IConstructionState);
    }
}
