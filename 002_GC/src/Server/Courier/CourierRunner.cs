/*
 * Calls Show.Unhush whenever this MonoBehaviour is destroyed.
 */
using UnityEngine;

namespace GC.Server.Courier
{
    internal sealed class CourierRunner : MonoBehaviour
    {
        private void OnDestroy()
        {
            Show.Unhush();
        }
    }
}
