/*
 * Exposes a serialized item Id on a Bolt entity behaviour, whose enable and disable hooks test for
 * network ownership.
 */
using UnityEngine;
using Bolt;

    public class BoltHeldItem : EntityBehaviour
    {
        [SerializeField]
        public int Id;

        void OnEnable()
        {
            if (BoltNetwork.isRunning && entity.isOwner)
            {
            }
        }

        void OnDisable()
        {
            if (BoltNetwork.isRunning && entity.isOwner)
            {
            }
        }
    }
