/*
 * Switches its GameObject off activeDuration seconds after every enable, so each activation lasts
 * that long.
 */
using UnityEngine;

namespace MultiplayerARPG
{
    public class TimedWarpPortalEntity : WarpPortalEntity
    {
        [Tooltip("The amount of the time the portal is active")]
        public float activeDuration = 5f;

        private void OnEnable()
        {
            Invoke(nameof(Deactivate), activeDuration);
        }

        private void Deactivate()
        {
            gameObject.SetActive(false);
        }
    }
}
