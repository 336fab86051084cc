// Stand-in for the game's player (GorillaLocomotion.Player): each Update moves the body by the
// velocity at which the hands push it, stopped at colliders on its locomotion layers, then
// records the positions that the game's locomotion keeps for the next frame.
using UnityEngine;

namespace GorillaLocomotion
{
    public class Player : MonoBehaviour
    {
        public static Player Instance { get; private set; }

        public SphereCollider headCollider;
        public Transform leftHandTransform, rightHandTransform, leftHandFollower, rightHandFollower;
        public LayerMask locomotionEnabledLayers;
        public bool wasLeftHandTouching, wasRightHandTouching;
        public Vector3 lastLeftHandPosition, lastRightHandPosition, lastHeadPosition, lastPosition;

        // The stand-in game's feed: the velocity at which the hands push the body.
        public Vector3 pushVelocity;

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            Vector3 move = pushVelocity * Time.deltaTime;
            // Stops 0.01 short of a wall, as the head's sphere meets it.
            if (move != Vector3.zero &&
                Physics.SphereCast(headCollider.transform.position, headCollider.radius, move.normalized, out RaycastHit hit,
                                   move.magnitude + 0.01f, locomotionEnabledLayers.value))
                move = move.normalized * Mathf.Max(0f, hit.distance - 0.01f);
            transform.position += move;
            lastPosition = transform.position;
            lastHeadPosition = headCollider.transform.position;
            lastLeftHandPosition = leftHandTransform.position;
            lastRightHandPosition = rightHandTransform.position;
        }
    }
}
