// Stand-in for the game's spectator camera: the character a dead player's camera follows.
using UnityEngine;

public class MainCameraMovement : MonoBehaviour
{
    /// <summary>The spectated character; the host sets it.</summary>
    public static Character specCharacter;
}
