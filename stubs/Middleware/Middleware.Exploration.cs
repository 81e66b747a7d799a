// Stand-in for the camera system members the free-roam map reads (Cinemachine): the confiner that
// keeps the camera inside the current room, with the 2D shape that bounds the room.
using UnityEngine;

namespace Cinemachine
{
    public partial class CinemachineConfiner : MonoBehaviour
    {
        public CinemachineConfiner(nint pointer) : base(pointer) { }
        /// <summary>The shape the camera is kept inside: the room's bounds.</summary>
        public Collider2D? m_BoundingShape2D;
    }
}
