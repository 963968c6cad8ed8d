// Stand-in for the Water2D Tool store asset: the water object's handles, its simulation and ripple components.
using System.Collections.Generic;
using UnityEngine;

namespace Water2DTool
{
    public enum Water2D_BuoyantForceMode { None, Linear }

    public class Water2D_Tool : MonoBehaviour
    {
        // Local-space corner handles of the water body.
        public List<Vector3> handlesPosition = new List<Vector3>();
    }

    public class Water2D_Simulation : MonoBehaviour
    {
        public Water2D_BuoyantForceMode buoyantForceMode = Water2D_BuoyantForceMode.Linear;
        public LayerMask collisionLayers = ~0;
    }

    public class Water2D_Ripple : MonoBehaviour { }
}
