// Stand-in for the XR Interaction Toolkit's continuous move provider
// (UnityEngine.XR.Interaction.Toolkit): each Update moves the player's rig by moveSpeed along the
// joystick.
namespace UnityEngine.XR.Interaction.Toolkit
{
    public class ContinuousMoveProviderBase : MonoBehaviour
    {
        public float moveSpeed = 1f;

        // The stand-in game's feed: the rig that is moved and the joystick as (x, 0, z).
        public Transform rig;
        public Vector3 stick;

        protected virtual void Update()
        {
            if (rig != null) rig.position += stick * (moveSpeed * Time.deltaTime);
        }
    }
}
