// Stand-in for the game's SemiPuke, written from the plug-in's calls.
using UnityEngine;

public class SemiPuke : MonoBehaviour
{
    public float pukeActiveTimer;
    public Vector3 pukePosition;
    public Quaternion pukeRotation;
    public void PukeActive(Vector3 _position, Quaternion _rotation) { pukeActiveTimer = 0.2f; pukePosition = _position; pukeRotation = _rotation; }
}
