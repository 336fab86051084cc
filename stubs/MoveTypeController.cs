// Stand-in for the game's MoveTypeController: the posture switch (debugSwitch, true while
// standing), the walk speed that the game wants while standing, and the move provider it owns.
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class MoveTypeController : MonoBehaviour
{
    public bool debugSwitch;
    public float standingSpeed;
    public ContinuousMoveProviderBase cmpb;
}
