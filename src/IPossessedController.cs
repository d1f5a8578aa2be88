/*
 * Hooks that a possessed-enemy controller implements: setup from a GameObject, input and movement,
 * camera, and teardown.
 */
using UnityEngine;

namespace RepoOmniPossession
{
    public interface IPossessedController
    {
        void OnEnter(GameObject enemyObject);
        void HandleInputAndMovement();
        void HandleCamera();
        void OnExit();
    }
}
