// Host layout of the Animal unit: its animation object, a child with the Animator.
using UnityEngine;

namespace Host
{
    public sealed partial class Level
    {
        private static void Animal(GameObject go)
        {
            var anim = new GameObject("Animal Anim");
            anim.transform.SetParent(go.transform, false);
            anim.AddComponent<Animator>();
            go.GetComponent<EnemyAnimal>().enemyAnimalAnim = anim.AddComponent<EnemyAnimalAnim>();
        }
    }
}
